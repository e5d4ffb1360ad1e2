/*
 * Answers query commands from TAS clients by reading the state of the robot, the operator panel
 * controls and several plug-ins, then sending one delimited text reply per command. Each public
 * method takes a TasCmdIdentifier and reads its ID and, where needed, its Params strings. It
 * gathers values from m_PlugIn's KRC model, robot and services, and passes RespondToTasClients a
 * reply made of the command ID, '>', a status number, fields closed or separated by \x0001, and a
 * final \x0004. Status keys, the menu bar, the soft key bar and variable correction are reached
 * through reflection on fields of the model's Commands object, so the field names used here must
 * match that object's fields at run time. The only state is the plug-in reference, plus the log
 * flag that SetLogFlag writes on the plug-in.
 */
using System;
using System.Reflection;
using System.Text;

using BelneVel.AxControls;
using BelneVel.AxMoveStatKeyLib;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Messages;
using BelneVel.Loader;
using BelneVel.PlugIn;
using BelneVel.PlugIn.FileHandler;
using BelneVel.PlugIn.Editor;
using BelneVel.PlugIn.MessageSink;
using BelneVel.PlugIn.XEditor;
using BelneVel.WindowLayout;

using System.Windows.Forms;

namespace BelneVel.Tas
{
    /// <summary>
    /// Summary description for TasCmdImpl.
    /// </summary>
    public class TasCmdImpl
    {
        /// <summary>
        /// Gives this class the KRC model, the robot, the loader and layout services, the status
        /// log and the client channel. Every command sends its reply through this object's
        /// RespondToTasClients.
        /// </summary>
        protected TasPlugIn m_PlugIn;

        /// <summary>
        /// Keeps the plug-in reference for all command methods. No command work is done until one
        /// of them is called.
        /// </summary>
        public TasCmdImpl(TasPlugIn plugIn)
        {
            m_PlugIn = plugIn;
        }

        /// <summary>
        /// Bof Status Bar
        /// </summary>
        public void BofStatusBar(TasCmdIdentifier cmdIdentifier)
        {
            // Reply fields in order: reserved 0, Num Lock state, Caps Lock state, program state of
            // interpreter 0, drives-ready flag, program state of interpreter 1. Each field except
            // the last is followed by \x0001.
            StringBuilder csResult = new StringBuilder();
            // A new TasNumCaps is made on each call. Its key states are written with ToString as
            // returned, with no mapping here.
            TasNumCaps tasNumCaps = new TasNumCaps();

            csResult.Append(cmdIdentifier.ID.ToString());
            csResult.Append('>');
            csResult.Append(((short)0).ToString());  // reserved
            csResult.Append('\x0001');

            csResult.Append(tasNumCaps.GetCurrentNumKeyState().ToString());
            csResult.Append('\x0001');

            csResult.Append(tasNumCaps.GetCurrentCapsKeyState().ToString());
            csResult.Append('\x0001');
            IKRCModel krcModel = m_PlugIn.KRCModel;
            // The program state is written by name with a "#P_" prefix and upper-cased, so a state
            // that prints as "abc" is sent as "#P_ABC". Interpreters must hold an entry at index 0
            // and at index 1.
            csResult.Append("#P_" + m_PlugIn.Robot.Interpreters[0].ProgramState.ToString().ToUpper());
            csResult.Append('\x0001');
            // Drives-ready is sent as the digit 1 or 0, not as True or False.
            if (m_PlugIn.Robot.DrivesReady)
                csResult.Append("1");
            else
                csResult.Append("0");
            csResult.Append('\x0001');
            // Interpreter 1 is the last field, so it gets no \x0001 and the end-of-transmission
            // byte follows it directly.
            csResult.Append("#P_" + m_PlugIn.Robot.Interpreters[1].ProgramState.ToString().ToUpper());

            csResult.Append('\x0004'); // end of transmission
            m_PlugIn.RespondToTasClients(csResult.ToString());
        }

        /// <summary>
        /// Bof Status Key
        /// 'BofStatusKey' expects 1 or 2 parameters
        /// 1. parameter: one of 
        /// a) EaxisStatKey 
        /// b) DomStatKey 
        /// c) CoordStatKey 
        /// d) Ov_ProStatKey 
        /// e) Ov_JogStatKey  
        /// f) ModeStatKey 
        /// g) StepStatKey  
        /// 'MoveStatKey' and 'ParaStatKey' expect another parameter, one of the following 
        /// a) StatKeyNo1 
        /// b) StatKeyNo2 
        /// c) StatKeyNo3 
        /// d) StatKeyNo4
        /// </summary>
        public void BofStatusKey(TasCmdIdentifier cmdIdentifier)
        {
            // NonPublic lets GetField find the bar and key fields whatever their access level.
            // Instance is needed because the fields belong to objects, not to their types.
            BindingFlags statusKeyTesterBinding =
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;

            // The model's Commands object is the root of the reflection walk: its type supplies
            // the bar fields, and its instance supplies the bar objects.
            object statusKeyTester = m_PlugIn.KRCModel.Commands;
            string paramStatKey = cmdIdentifier.Params[0];
            // -1 marks that no index was given. The array overload of GetStatusKeyProps rejects
            // it, so MOVESTATKEY and PARASTATKEY need a second parameter, while the other keys
            // ignore one if sent. Int16.Parse throws on non-numeric text or on values outside the
            // short range, such as "40000".
            short paramArrayIndex = -1;
            if (cmdIdentifier.Params.Length > 1)
            {
                paramArrayIndex = Int16.Parse(cmdIdentifier.Params[1]);
            }

            // General preparations for members inspection

            Type statusKeyTesterType = statusKeyTester.GetType();
            if (statusKeyTesterType == null)
            {
                throw new Exception("TasCmdImp.BofStatusKey: Could not get command impl type!");
            }

            // The UpdateStatus calls in this method only log progress; they do not change the
            // reply.
            m_PlugIn.UpdateStatus("TasCmdImp.BofStatusKey: Get command impl type");

            // The right bar holds every key except the mode key and the step key, which are read
            // from the left bar. A missing bar field ends the command with an exception, so no
            // reply is sent.
            FieldInfo topFieldRightStatusBarType = statusKeyTesterType.GetField("rightStatusKeyBar",
                statusKeyTesterBinding);
            if (topFieldRightStatusBarType == null)
            {
                throw new Exception("TasCmdImp.BofStatusKey: Could not get fieldRightStatusBar member!");
            }

            // The bar object is read from the same Commands instance whose type was inspected, so
            // the FieldInfo and the instance belong together.
            object instanceRightStatusBar = topFieldRightStatusBarType.GetValue(m_PlugIn.KRCModel.Commands);

            FieldInfo topFieldLeftStatusBarType = statusKeyTesterType.GetField("leftStatusKeyBar",
                statusKeyTesterBinding);
            if (topFieldLeftStatusBarType == null)
            {
                throw new Exception("TasCmdImp.BofStatusKey: Could not get fieldLeftStatusBar member!");
            }

            m_PlugIn.UpdateStatus("TasCmdImp.BofStatusKey: Get fieldLeftStatusBar member");

            // The left bar instance must exist because the mode and step key fields are read from
            // it.
            object instanceLeftStatusBar = topFieldLeftStatusBarType.GetValue(m_PlugIn.KRCModel.Commands);
            if (instanceLeftStatusBar == null)
            {
                throw new Exception("TasCmdImp.BofStatusKey: Could not get objLeftStatusBarInstance!");
            }

            m_PlugIn.UpdateStatus("TasCmdImp.BofStatusKey: Get objLeftStatusBarInstance member");

            // Depending on StatusKey instantiate components

            FieldInfo fieldStatKey;
            // The defaults describe an invisible, disabled key with state 0 and no text. Every
            // branch that returns normally overwrites them through the out parameters.
            short nState = 0;
            string strValue = string.Empty;
            bool bVisible = false;
            bool bEnabled = false;

            // The key name is matched without regard to case by upper-casing it. Each branch looks
            // up the key field on the declared FieldType of the bar field, not on the runtime type
            // of the bar object, so the key field must be declared on that declared type.
            switch (paramStatKey.ToUpper())
            {
                case "EAXISSTATKEY":
                    fieldStatKey = topFieldRightStatusBarType.FieldType.GetField("externalAxisStatkey",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceRightStatusBar, fieldStatKey, out nState, out strValue, out bVisible, out bEnabled);
                    break;
                // Movement keys are held in an array field, so the indexed overload is used. For
                // example, Params ["MoveStatKey", "2"] reads element 2 of that array after a range
                // check against its length.
                case "MOVESTATKEY":
                    fieldStatKey = topFieldRightStatusBarType.FieldType.GetField("movementStatKeys",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceRightStatusBar, fieldStatKey, paramArrayIndex, out nState,
                        out strValue, out bVisible, out bEnabled);
                    break;
                case "DOMSTATKEY":
                    fieldStatKey = topFieldRightStatusBarType.FieldType.GetField("dominateStatKey",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceRightStatusBar, fieldStatKey, out nState, out strValue, out bVisible, out bEnabled);
                    break;
                case "COORDSTATKEY":
                    fieldStatKey = topFieldRightStatusBarType.FieldType.GetField("coordinatesStatKey",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceRightStatusBar, fieldStatKey, out nState, out strValue, out bVisible, out bEnabled);
                    break;
                // Parameter keys use the same indexed overload as the movement keys and the same
                // second parameter.
                case "PARASTATKEY":
                    fieldStatKey = topFieldRightStatusBarType.FieldType.GetField("parameterStatKeys",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceRightStatusBar, fieldStatKey, paramArrayIndex, out nState,
                        out strValue, out bVisible, out bEnabled);
                    break;
                case "OV_PROSTATKEY":
                    fieldStatKey = topFieldRightStatusBarType.FieldType.GetField("overrideProgramStatKey",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceRightStatusBar, fieldStatKey, out nState, out strValue, out bVisible, out bEnabled);
                    break;
                case "OV_JOGSTATKEY":
                    fieldStatKey = topFieldRightStatusBarType.FieldType.GetField("overrideJoggingStatKey",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceRightStatusBar, fieldStatKey, out nState, out strValue, out bVisible, out bEnabled);
                    break;
                // The mode key is only located here. Its properties are read after the switch,
                // where an extra Control property is also taken.
                case "MODESTATKEY":
                    fieldStatKey = topFieldLeftStatusBarType.FieldType.GetField("modeStatKey",
                        statusKeyTesterBinding);
                    // The field is checked here because the code after the switch uses it
                    // directly.
                    if (fieldStatKey == null)
                    {
                        throw new Exception("TasCmdImp.BofStatusKey: Could not get fieldStatKey!");
                    }
					break;
                case "STEPSTATKEY":
                    fieldStatKey = topFieldLeftStatusBarType.FieldType.GetField("stepStatKey",
                        statusKeyTesterBinding);
                    GetStatusKeyProps(instanceLeftStatusBar, fieldStatKey, out nState, out strValue,
                        out bVisible, out bEnabled);
                    break;
                // Any other name raises ArgumentException, so no reply is sent for unknown keys.
                default:
                    throw new ArgumentException("TasCmdImpl.BofStatusKey: Unknown status key!");
            }

            // This uses the same upper-cased comparison as the switch, so this block runs exactly
            // when the MODESTATKEY branch was taken.
            if (paramStatKey.ToUpper() == "MODESTATKEY")
            {
                m_PlugIn.UpdateStatus("TasCmdImp.BofStatusKey: Get fieldStatKey");

                // Contrary to the 'StatusKey' classes the mode status key
                // test implementation is derived from 'Control' so there's an
                // additional test possibility
                GetStatusKeyProps(instanceLeftStatusBar, fieldStatKey, out nState, out strValue, out bVisible, out bEnabled);

                // The key object is read again from the left bar so it can be cast to
                // AxModeStatKey. The cast throws if the field holds another type.
                object fieldModeStatKeyTester = fieldStatKey.GetValue(instanceLeftStatusBar);

                // CanFocus replaces the Enabled value from GetStatusKeyProps. For this key the
                // reported enabled flag is therefore true only when the control can take focus,
                // which in Windows Forms also requires it to be visible and enabled.
                bEnabled = ((AxModeStatKey)fieldModeStatKeyTester).CanFocus;
            }

            // General state information

            StringBuilder csResult = new StringBuilder();

            // Reply layout: ID, '>', reserved 0, then visible, enabled, state and value, each
            // closed by \x0001 before the final \x0004. An empty value still leaves its separator,
            // so the reply always has the same number of fields.
            csResult.Append(cmdIdentifier.ID.ToString());
            csResult.Append('>');
            csResult.Append(((short)0).ToString());  // reserved
            csResult.Append('\x0001');

            // Booleans are sent as 1 or 0.
            if (bVisible)
                csResult.Append("1");
            else
                csResult.Append("0");
            csResult.Append('\x0001');

            if (bEnabled)
                csResult.Append("1");
            else
                csResult.Append("0");
            csResult.Append('\x0001');

            // For the mode key only, state 1 is reported as 0, so mode states 0 and 1 give the
            // same reply. Other mode states and all other keys pass through unchanged.
            if (paramStatKey.ToUpper() == "MODESTATKEY" &&
                nState == 1)
                {
                    nState--;
                }
                
                csResult.Append(nState.ToString());
                csResult.Append('\x0001');

                csResult.Append(strValue);
                csResult.Append('\x0001');

                csResult.Append('\x0004'); // end of transmission
                m_PlugIn.RespondToTasClients(csResult.ToString());
            }

            /// <summary>
            /// Reads one key object from the bar instance through the field. It returns the key's
            /// Control visibility and enabled flags plus its IStatusKey Value and State, so the
            /// object must be both a Control and an IStatusKey. A failed cast throws
            /// InvalidCastException, which is not caught. A TargetException thrown inside the try
            /// is logged with its inner exception, the outputs are reset, and it is rethrown, so
            /// the caller still fails and sends no reply.
            /// </summary>
            private void GetStatusKeyProps (object objStatusBarInstance, FieldInfo fieldStatKey, out short nState,
                                            out string strValue, out bool bVisible, out bool bEnabled)
            {
                object objStatKeyInst = fieldStatKey.GetValue(objStatusBarInstance);
                IStatusKey statKey;

                try {

                    bVisible = ((Control)objStatKeyInst).Visible;
                    bEnabled = ((Control)objStatKeyInst).Enabled;

                    statKey = (IStatusKey)objStatKeyInst;

                    strValue = statKey.Value;
                    nState = statKey.State;
                }
                catch (TargetException targetException)
                {
                    // The log line puts the inner exception first and the whole exception second.
                    string strMessage =
                        string.Format("*** Inner{0}, Message{1}", targetException.InnerException,
                        targetException);

                    m_PlugIn.UpdateStatus(strMessage);

                    nState = 0;
                    strValue = string.Empty;
                    bVisible = false;
                    bEnabled = false;
                    throw;
                }
            }

            /// <summary>
            /// Gives the same outputs as the single-key overload, but the field holds an array of
            /// keys and nIndex picks one. The value is cast to object[], which works for arrays of
            /// any reference element type. An index below 0 or at or past the length throws
            /// ArgumentException: with four keys, 0 to 3 are accepted, and 4 or the default -1 are
            /// refused. No TargetException is handled in this overload.
            /// </summary>
            private void GetStatusKeyProps (object objStatusBarInstance, FieldInfo fieldStatKey, short nIndex,
                                            out short nState, out string strValue, out bool bVisible, out bool bEnabled)
            {
                IStatusKey statKey;

                object[] objStatKeys = (object[])fieldStatKey.GetValue(objStatusBarInstance);
                if (nIndex < 0 || nIndex >= objStatKeys.Length)
                {
                    throw new ArgumentException("TasCmdImpl.GetStatusKeyProps: invalid status key index!");
                }

                statKey = (IStatusKey)objStatKeys[nIndex];
                nState = statKey.State;
                strValue = statKey.Value;
                bVisible = ((Control)objStatKeys[nIndex]).Visible;
                bEnabled = ((Control)objStatKeys[nIndex]).Enabled;
            }

            #region public void BofMenuItem(TasCmdIdentifier cmdIdentifier)
            /// <summary>
            /// Looks up one menu entry by the text in Params[0] through the menu bar's IKeyBarTest
            /// and reports its flags. IgnoreCase lets the field name "menuBar" match whatever its
            /// case in the Commands type.
            /// </summary>
            public void BofMenuItem(TasCmdIdentifier cmdIdentifier)
            {
                BindingFlags bindingInfo = BindingFlags.IgnoreCase |
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.InvokeMethod;

                Type type = m_PlugIn.KRCModel.Commands.GetType();

                FieldInfo fieldInfo = type.GetField("menuBar", bindingInfo);

                object menuBarObject = fieldInfo.GetValue(m_PlugIn.KRCModel.Commands);
                IKeyBarTest IKeyTestInterface = menuBarObject as IKeyBarTest;

                // The outputs start as disabled, hidden and unflagged, with -1 for handle and
                // index. GetMenuInfo fills them through ref parameters, and any value it leaves
                // unchanged is sent as is.
                string itemText = string.Empty;

                bool IsEnabled = false;
                bool bVisible = false;
                bool bPush = false;
                bool bLog = false;
                bool bRadio = false;
                short Handle = -1;
                short Index = -1;

                IKeyTestInterface.GetMenuInfo(cmdIdentifier.Params[0], ref IsEnabled,
                    ref bVisible, ref bLog, ref bPush, ref bRadio, ref Handle, ref Index);

                // Reply order: status 0, enabled, index, visible, log, push, radio, handle. Fields
                // are separated by \x0001, with none before \x0004.
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (IsEnabled)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0001');

                csResult.Append(Index.ToString());
                csResult.Append('\x0001');

                if (bVisible)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0001');
                // The log field is inverted: it is 0 when bLog is true and 1 when it is false, so
                // a client sees 1 for entries where GetMenuInfo reports no log flag.
                if (bLog)
                {
                    csResult.Append(0.ToString());
                }
                else
                {
                    csResult.Append(1.ToString());
                }
                csResult.Append('\x0001');

                if (bPush)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0001');
                if (bRadio)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0001');

                // Handle is the last field, so \x0004 follows it directly.
                csResult.Append(Handle.ToString());
                csResult.Append('\x0004');

                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofMenuBar(TasCmdIdentifier cmdIdentifier)
            /// <summary>
            /// Sends the menu bar's ButtonNames text unchanged after status 0. Its inner format is
            /// whatever IKeyBarTest produces.
            /// </summary>
            public void BofMenuBar(TasCmdIdentifier cmdIdentifier)
            {
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');

                BindingFlags bindingInfo = BindingFlags.IgnoreCase |
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.InvokeMethod;

                Type type = m_PlugIn.KRCModel.Commands.GetType();

                // Each failed lookup is logged through UpdateStatus and then thrown, so the log
                // shows which step failed. The reply prefix already built is discarded and nothing
                // is sent.
                if (type == null)
                {
                    m_PlugIn.UpdateStatus("TasCmdImp.BofMenuBar: Could not get command impl type!");
                    throw new Exception("TasCmdImp.BofMenuBar: Could not get command impl type!");
                }

                FieldInfo fieldInfo = type.GetField("menuBar", bindingInfo);

                if (fieldInfo == null)
                {
                    m_PlugIn.UpdateStatus("TasCmdImp.BofMenuBar: Could not get menubar member!");
                    throw new Exception("TasCmdImp.BofMenuBar: Could not get menubar member!");
                }

                object menuBarObject = fieldInfo.GetValue(m_PlugIn.KRCModel.Commands);

                // Using 'as' turns a menu bar object of another type into null, which the check
                // below reports, instead of failing with a cast exception.
                IKeyBarTest IKeyTestInterface = menuBarObject as IKeyBarTest;

                if (IKeyTestInterface == null)
                {
                    m_PlugIn.UpdateStatus("TasCmdImp.BofMenuBar: Could not get IKeyBarTest!");
                    throw new Exception("TasCmdImp.BofMenuBar: Could not get IKeyBarTest!");
                }

                csResult.Append(IKeyTestInterface.ButtonNames);
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofSoftKeyBar(TasCmdIdentifier cmdIdentifier)
            public void BofSoftKeyBar(TasCmdIdentifier cmdIdentifier)
            {
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');

                BindingFlags softKeyBarBinding = BindingFlags.IgnoreCase |
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.InvokeMethod;
                Type softKeyBarType = m_PlugIn.KRCModel.Commands.GetType();
                if (softKeyBarType == null)
                {
                    throw new Exception("TasCmdImp.BofSoftKeyBar: Could not get command impl type!");
                }

                m_PlugIn.UpdateStatus("TasCmdImp.BofSoftKeyBar: Get command impl type");

                FieldInfo softKeyBarField = softKeyBarType.GetField("softKeyBar", softKeyBarBinding);
                if (softKeyBarField == null)
                {
                    throw new Exception("TasCmdImp.BofSoftKeyBar: Could not get SoftKeyBar member!");
                }

                m_PlugIn.UpdateStatus("TasCmdImp.BofSoftKeyBar: Get SoftKeyBar member");

                // The field value must implement IKeyBarTest. Any other object, or null, ends the
                // command with an exception.
                IKeyBarTest softKeyBar = softKeyBarField.GetValue(m_PlugIn.KRCModel.Commands) as IKeyBarTest;
                if (softKeyBar == null)
                {
                    throw new Exception("TasCmdImp.BofSoftKeyBar: Could not get IKeyBarTest!");
                }

                m_PlugIn.UpdateStatus("TasCmdImp.BofSoftKeyBar: Get IKeyBarTest");

                // The soft key reply has three fields: button names, line identifier, and the
                // state flags built below.
                csResult.Append(softKeyBar.ButtonNames);
                csResult.Append('\x0001');

                csResult.Append(softKeyBar.LineIdent);
                csResult.Append('\x0001');

                // CheckState is asked about states 0 to 6, and each answer is written as one digit
                // with no separator. The seven flags therefore form a single field, such as
                // "1000001" when only states 0 and 6 are set.
                short nNumStates = 7;
                bool result = false;
                for (short nState = 0; nState < nNumStates; nState++)
                {
                    result = softKeyBar.CheckState(nState);
                    if (result)
                        csResult.Append(1.ToString());
                    else
                        csResult.Append(0.ToString());
                }

                csResult.Append('\x0004'); // end of transmission
                m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofUserGroup(TasCmdIdentifier cmdIdentifier)
            public void BofUserGroup(TasCmdIdentifier cmdIdentifier)
            {
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');

                IKRCModel krcModel = m_PlugIn.KRCModel;

                // UserMode 10 maps to 1 and 20 maps to 2. Any other value, including 0 or an
                // unknown mode, is sent as 0.
                switch (krcModel.UserMode)
                {
                    case 10:
                        csResult.Append(((int)1).ToString());
                        break;
                    case 20:
                        csResult.Append(((int)2).ToString());
                        break;
                    default:
                        csResult.Append(((int)0).ToString());
                        break;
                }
                csResult.Append('\x0004'); // end of transmission
                m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            // --------------------------------------------------
            // MsgExplorer
            // --------------------------------------------------

            #region public void BofMsgExist(TasCmdIdentifier cmdIdentifier)
            public void BofMsgExist(TasCmdIdentifier cmdIdentifier)
            {
                // Finds the primary message display plug-in through the loader service. If it is
                // an IMessageSink, its Control visibility is the answer; otherwise 0 is sent. A
                // sink that is not a Control makes the cast throw.
                bool isExp = false;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.MESSAGE_DISPLAY);
                IMessageSink mschink = plugInData.PlugIn as IMessageSink;
                if (mschink != null)
                {
                    isExp = ((Control)mschink).Visible;
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (isExp)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofMsgCount(TasCmdIdentifier cmdIdentifier)
            public void BofMsgCount(TasCmdIdentifier cmdIdentifier)
            {
                // Unlike BofMsgExist, a missing sink sets the status to -1 and no count field
                // follows. Otherwise the reply is status 0 followed by the number of messages.
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.MESSAGE_DISPLAY);
                IMessageSink mschink = plugInData.PlugIn as IMessageSink;

                if (mschink != null)
                {
                    csResult.Append(((short)0).ToString());
                    csResult.Append('\x0001');
                    csResult.Append(mschink.Messages.Length.ToString());
                }
                else
                {
                    csResult.Append(((short)-1).ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofMsgFocused(TasCmdIdentifier cmdIdentifier)
            public void BofMsgFocused(TasCmdIdentifier cmdIdentifier)
            {
                bool isFoc = false;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.MESSAGE_DISPLAY);
                IWindowLayouter windowLayout = (IWindowLayouter)this.m_PlugIn.KRCModel.GetService
                    (typeof(IWindowLayouter));
                IMessageSink mschink = plugInData.PlugIn as IMessageSink;
                if (mschink != null)
                {
                    // Focused means the sink is the same object the window layouter reports as
                    // CurrentDisplay.
                    isFoc = (mschink == windowLayout.CurrentDisplay);
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (isFoc)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofMsgSelected(TasCmdIdentifier cmdIdentifier)
            public void BofMsgSelected(TasCmdIdentifier cmdIdentifier)
            {
                // -1 means no line was found. Only the first selected message is searched for, and
                // the first entry of Messages equal to it gives a 1-based line: a selection equal
                // to Messages[2] gives 3.
                int nSel = -1;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.MESSAGE_DISPLAY);
                IMessageSink mschink = plugInData.PlugIn as IMessageSink;
                if (mschink != null)
                {
                    if (mschink.SelectedMessages.Length > 0)
                    {
                        for (int i = 0; i < mschink.Messages.Length; ++i)
                        {
                            if (mschink.Messages[i] == mschink.SelectedMessages[0])
                            {
                                nSel = i + 1;
                                break;
                            }
                        }
                    }
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                if (nSel > -1)
                {
                    csResult.Append(((short)0).ToString());
                    csResult.Append('\x0001');
                    csResult.Append(nSel.ToString());
                }
                else
                {
                    csResult.Append(((short)-1).ToString());
                    csResult.Append('\x0001');
                    csResult.Append(((int)0).ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofMsgLine(TasCmdIdentifier cmdIdentifier)
            /// <summary>
            /// Finds the first message that matches the type and number and, when given, the source
            /// text and the full text, and replies with its 1-based line or 0. Params[0] is the
            /// type code ("!", "I", "STOP", "?" or "WAIT", in any case), Params[1] is the message
            /// number, Params[2] is the source text, and Params[3] is the message text after
            /// parameter substitution.
            /// </summary>
            public void BofMsgLine(TasCmdIdentifier cmdIdentifier)
            {
                int res = 0;
                int cmp = 0;
                bool bNoDiag = true;
                MessageData.MessageTypes enType = MessageData.MessageTypes.Message;
                string strType = cmdIdentifier.Params[0].ToUpper();
                // An unrecognised type code keeps the Message default, so it is searched like "!".
                switch (strType)
                {
                    case "!":
                        enType = MessageData.MessageTypes.Message;
                        break;
                    case "I":
                        enType = MessageData.MessageTypes.Information;
                        break;
                    case "STOP":
                        enType = MessageData.MessageTypes.StopMessage;
                        break;
                    case "?":
                        enType = MessageData.MessageTypes.Diagnose;
                        break;
                    case "WAIT":
                        enType = MessageData.MessageTypes.Wait;
                        break;
                }
                // Params[0] and Params[1] must exist, and int.Parse throws on non-numeric text.
                // Fewer than two parameters therefore end the command without a reply.
                int mNum = int.Parse(cmdIdentifier.Params[1]);
                string when = string.Empty;
                // With only two parameters the source is not compared. A third parameter, even an
                // empty one, turns the source comparison on.
                if (cmdIdentifier.Params.Length < 3)
                {
                    when = string.Empty;
                    bNoDiag = true;
                }
                else
                {
                    when = cmdIdentifier.Params[2];
                    bNoDiag = false;
                }
                string mMsg = string.Empty;
                if (cmdIdentifier.Params.Length > 3)
                {
                    mMsg = cmdIdentifier.Params[3];
                }
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService(typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.MESSAGE_DISPLAY);
                IKRCModel krcModel = this.m_PlugIn.KRCModel;
                IMessageSink mschink = plugInData.PlugIn as IMessageSink;
                if (mschink != null)
                {
                    MessageData[] msgData = mschink.Messages;
                    if (msgData != null)
                    {
                        // Messages are checked in list order, and the first match gives its index
                        // plus one.
                        for (int i = 0; i < msgData.Length; i++)
                        {
                            string dbModule = msgData[i].DBModuleName;
                            string dbMsg = msgData[i].DBMessage;
                            string src = msgData[i].Source;
                            string dbGenCheck = string.Empty;
                            // The source is translated through the language service before it is
                            // compared. A one-character translation is treated as empty, so an
                            // empty third parameter matches messages whose source translates to a
                            // single character.
                            string smallMsg = krcModel.Language.GetLanguageString(dbModule, src);
                            if (smallMsg.Length == 1)
                            {
                                smallMsg = string.Empty;
                            }
                            if (bNoDiag)
                            {
                                cmp = 0;
                            }
                            else
                            {
                                // string.Compare with ignoreCase true, so texts that differ only
                                // in case still match.
                                cmp = string.Compare(when, smallMsg, true);
                            }
                            if ((mNum == msgData[i].MessageNo)
                                            && (cmp == 0)
                                            && (enType == msgData[i].Type))
                            {
                                // With at most three parameters, a match on type, number and
                                // source is enough. The full text is built only when Params[3]
                                // exists.
                                if (cmdIdentifier.Params.Length <= 3)
                                {
                                    res = i + 1;
                                    break;
                                }
                                // The translated template has its placeholders %1, %2 and so on
                                // replaced in order. Parameters flagged in AreParamsDB are
                                // translated first; the others are inserted as stored. For
                                // example, a template "Axis %1 stopped" with an unflagged
                                // parameter "A3" gives "Axis A3 stopped", which is then compared
                                // with Params[3] without regard to case.
                                string fullMsg =
                                    krcModel.Language.GetLanguageString
                                    (dbModule, dbMsg);
                                int len = mschink.Messages[i].Parameter.Length;
                                dbGenCheck = fullMsg;
                                if (len > 0)
                                {
                                    for (int j = 0; j < len; j++)
                                    {
                                        string strParam = "%" + (j + 1).ToString();
                                        string dbMsgParam, msgParam;
                                        if (mschink.Messages[i].AreParamsDB[j])
                                        {
                                            msgParam = mschink.Messages[i].Parameter[j];
                                            dbMsgParam =
                                                this.m_PlugIn.KRCModel.Language.GetLanguageString
                                                (dbModule, msgParam);
                                        }
                                        else
                                        {
                                            dbMsgParam = mschink.Messages[i].Parameter[j];
                                        }
                                        dbGenCheck = dbGenCheck.Replace(strParam, dbMsgParam);
                                    }
                                }
                                // A message whose number, type and source match but whose text
                                // differs is skipped, and the search goes on.
                                if (string.Compare(dbGenCheck, mMsg, true) == 0)
                                {
                                    res = i + 1;
                                    break;
                                }
                            }
                        }
                    }
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                csResult.Append(res.ToString());
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofMsgText(TasCmdIdentifier cmdIdentifier)
            /// <summary>
            /// Returns the parts of one message line, chosen by its 1-based number in Params[0],
            /// joined by '|'. Params[1] is an optional bit mask in which each set bit hides one
            /// part: 1 type, 2 time, 4 number, 8 source text, 16 message text.
            /// </summary>
            public void BofMsgText(TasCmdIdentifier cmdIdentifier)
            {
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.MESSAGE_DISPLAY);
                IMessageSink mschink = plugInData.PlugIn as IMessageSink;
                // The line number becomes an index, so "1" gives 0. A line of 0, a negative line,
                // a line beyond the message count, or a missing sink gives status -1 with no
                // further field.
                int nLineIdx = int.Parse(cmdIdentifier.Params[0]) - 1;
                if (mschink != null && mschink.Messages.Length >= (nLineIdx + 1) && nLineIdx >= 0)
                {
                    csResult.Append(((short)0).ToString());
                    csResult.Append('\x0001');
                    string left = string.Empty;
                    int nParam = 0;
                    if (cmdIdentifier.Params.Length > 1)
                    {
                        nParam = int.Parse(cmdIdentifier.Params[1]);
                    }
                    // Type codes match those BofMsgLine accepts, except that information is
                    // written as lowercase "i" and wait as "Wait". Types not listed here leave the
                    // code empty.
                    switch (mschink.Messages[nLineIdx].Type)
                    {
                        case MessageData.MessageTypes.Message:
                            left = "!";
                            break;
                        case MessageData.MessageTypes.Diagnose:
                            left = "?";
                            break;
                        case MessageData.MessageTypes.Wait:
                            left = "Wait";
                            break;
                        case MessageData.MessageTypes.Information:
                            left = "i";
                            break;
                        case MessageData.MessageTypes.StopMessage:
                            left = "STOP";
                            break;
                        case MessageData.MessageTypes.None:
                            left = string.Empty;
                            break;
                    }
                    // Only the type part has no leading '|', so hiding it makes the reply start
                    // with '|'. For example, mask 1 gives "|time|number|source|text" and mask 6
                    // gives "type|source|text".
                    if ((nParam & 0x00000001) == 0)
                    {
                        csResult.Append(left);
                    }
                    if ((nParam & 0x00000002) == 0)
                    {
                        csResult.Append("|");
                        // The time is formatted with ToLongTimeString, which follows the current
                        // culture of the thread.
                        csResult.Append(mschink.Messages[nLineIdx].DateTime.ToLongTimeString());
                    }
                    if ((nParam & 0x00000004) == 0)
                    {
                        csResult.Append("|");
                        csResult.Append(mschink.Messages[nLineIdx].MessageNo.ToString());
                    }
                    string dbModule = mschink.Messages[nLineIdx].DBModuleName;
                    string dbSource = mschink.Messages[nLineIdx].Source;
                    // The source is translated even when bit 8 hides it. Unlike BofMsgLine and
                    // BofFindMsgLine, a one-character translation is sent as it is.
                    string preMsg =
                        this.m_PlugIn.KRCModel.Language.GetLanguageString
                        (dbModule, dbSource);
                    if ((nParam & 0x00000008) == 0)
                    {
                        csResult.Append("|");
                        csResult.Append(preMsg);
                    }
                    string dbMsg = mschink.Messages[nLineIdx].DBMessage;
                    string fullMsg =
                        this.m_PlugIn.KRCModel.Language.GetLanguageString
                        (dbModule, dbMsg);
                    if ((nParam & 0x00000010) == 0)
                    {
                        csResult.Append("|");
                        csResult.Append(fullMsg);
                        int len = mschink.Messages[nLineIdx].Parameter.Length;
                        if (len > 0)
                        {
                            for (int i = 0; i < len; i++)
                            {
                                string strParam = "%" + (i + 1).ToString();
                                string msgParam = mschink.Messages[nLineIdx].Parameter[i];
                                string dbMsgParam =
                                    this.m_PlugIn.KRCModel.Language.GetLanguageString
                                    (dbModule, msgParam);
                                // Replace runs on the whole reply builder, so every "%n" text
                                // already appended in any part is replaced, not only those in the
                                // message text. Each parameter is translated through the language
                                // service before insertion.
                                csResult.Replace(strParam, dbMsgParam);
                            }
                        }
                    }
                }
                else
                {
                    csResult.Append(((short)-1).ToString());
                }
                csResult.Append('\x0004'); // end of transmission

                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            // --------------------------------------------------
            // XEditor
            // --------------------------------------------------

            #region public void BofEditor(TasCmdIdentifier cmdIdentifier)
            public void BofEditor(TasCmdIdentifier cmdIdentifier)
            {
                // Reports the editor state as seven fields, each closed by \x0001: mode, focus,
                // cursor line, cursor column, line text, instruction line and instruction pointer.
                // Mode is 2 when a debug mode is active and 1 when the editor is idle or editing
                // data lists. Any other edit mode, or no editor plug-in, switches to the fallback
                // block below.
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                bool bErr = false;
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                // Remembers where the fields start, right after status 0 and its separator, so the
                // fallback path can cut the reply back to this point.
                int nFieldsStart = csResult.Length;

                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                        (typeof(IPlugInLoader));

                // A missing loader, missing plug-in data, or an editor without a window handle
                // ends the command with an exception and no reply.
                if (plugInLoader == null)
                {
                    throw new Exception("TasCmdImp.BofEditor: Could not get plugInLoader service!");
                }

                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.XEDITOR);
                if (plugInData == null)
                {
                    throw new Exception("TasCmdImp.BofEditor: Could not get PlugInData!");
                }

                if (plugInData.PlugIn != null)
                {
                    if (!((Control)plugInData.PlugIn).IsHandleCreated)
                    {
                        throw new Exception("TasCmdImp.BofEditor: Editor Handle not yet created!");
                    }

                    IXEditor ixeditor = plugInData.PlugIn as IXEditor;

                    // A debug mode takes priority: while debugging, mode 2 is sent whatever
                    // EditMode says.
                    if (ixeditor.DebugMode != DebugModes.Nothing)
                    {
                        csResult.Append(((int)2).ToString());
                        csResult.Append('\x0001');
                    }
                    else
                    {
                        if ((ixeditor.EditMode == EditModes.Nothing) ||
                            (ixeditor.EditMode == EditModes.DataLists))
                        {
                            csResult.Append(((int)1).ToString());
                            csResult.Append('\x0001');
                        }
                        else
                        {
                            bErr = true;
                        }
                    }
                    IWindowLayouter windowLayout = (IWindowLayouter)this.m_PlugIn.KRCModel.GetService
                            (typeof(IWindowLayouter));
                    // Focus is 1 only when the editor is the layouter's CurrentDisplay.
                    if (ixeditor == windowLayout.CurrentDisplay)
                    {
                        csResult.Append(((int)1).ToString());
                    }
                    else
                    {
                        csResult.Append(((int)0).ToString());
                    }
                    csResult.Append('\x0001');
                    csResult.Append((ixeditor.CursorLine - 1).ToString());
                    csResult.Append('\x0001');
                    csResult.Append(ixeditor.CursorColumn.ToString());
                    csResult.Append('\x0001');
                    csResult.Append(ixeditor.LineContents);
                    csResult.Append('\x0001');
                    csResult.Append(ixeditor.InstrLine);
                    csResult.Append('\x0001');
                    csResult.Append((ixeditor.InstrPointer - 1).ToString());
                    csResult.Append('\x0001');
                }
                else
                {
                    bErr = true;
                    this.m_PlugIn.UpdateStatus("TasCmdImp.BofEditor: iEditor is null");
                }
                // At this moment a pointer is valid but not all information is available!
                if (bErr)
                {
                    // The error block replaces any fields appended before the error was found.
                    csResult.Length = nFieldsStart;
                    csResult.Append(((int)0).ToString());
                    csResult.Append('\x0001');
                    csResult.Append(0.ToString());
                    csResult.Append('\x0001');
                    csResult.Append(0.ToString());
                    csResult.Append('\x0001');
                    csResult.Append(0.ToString());
                    csResult.Append('\x0001');
                    csResult.Append('\x0001');
                    csResult.Append('\x0001');
                    csResult.Append(0.ToString());
                    csResult.Append('\x0001');
                }
                csResult.Append('\x0004'); // end of transmission
                m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            // --------------------------------------------------
            // FileHandler
            // --------------------------------------------------

            #region public void BofDirExist(TasCmdIdentifier cmdIdentifier)
            public void BofDirExist(TasCmdIdentifier cmdIdentifier)
            {
                // Follows the same pattern as BofMsgExist, but for the file manager role.
                bool isExp = false;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.FILE_MANAGER);
                IFileHandler dirHandler = plugInData.PlugIn as IFileHandler;
                Control ctrl = null;
                if (dirHandler != null)
                {
                    // The handler is tested for Control separately, so a file manager that is not
                    // a control is reported as not visible instead of throwing.
                    ctrl = ((IFileHandler)dirHandler) as Control;
                    if (ctrl != null)
                    {
                        isExp = ctrl.Visible;
                    }
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (isExp)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofDirFocused(TasCmdIdentifier cmdIdentifier)
            public void BofDirFocused(TasCmdIdentifier cmdIdentifier)
            {
                bool isFoc = false;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.FILE_MANAGER);
                IWindowLayouter windowLayout = (IWindowLayouter)this.m_PlugIn.KRCModel.GetService
                    (typeof(IWindowLayouter));
                IFileHandler dirHandler = plugInData.PlugIn as IFileHandler;

                if (dirHandler != null)
                {
                    // Focused means the file handler is the same object the layouter reports as
                    // CurrentDisplay.
                    isFoc = (dirHandler == windowLayout.CurrentDisplay);
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (isFoc)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofDirText(TasCmdIdentifier cmdIdentifier)
            public void BofDirText(TasCmdIdentifier cmdIdentifier)
            {
                string selText = string.Empty;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.FILE_MANAGER);
                IFileHandler dirHandler = plugInData.PlugIn as IFileHandler;

                if (dirHandler != null)
                {
                    // GetSelection is called here with (true, true) and in BofDirSelected with
                    // (false, true). The text it returns is sent unchanged, or as an empty field
                    // when there is no handler.
                    selText = dirHandler.GetSelection(true, true);
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                csResult.Append(selText);
                csResult.Append('\x0004'); // end of transmission

                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofDirCount(TasCmdIdentifier cmdIdentifier)
            /// <summary>
            /// Status 0 plus the number of entries when a file handler exists. Otherwise status -1
            /// with no further field.
            /// </summary>
            public void BofDirCount(TasCmdIdentifier cmdIdentifier)
            {
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.FILE_MANAGER);
                IFileHandler dirHandler = plugInData.PlugIn as IFileHandler;

                if (dirHandler != null)
                {
                    csResult.Append(((short)0).ToString());
                    csResult.Append('\x0001');
                    // The count is the length of Entries. BofDirLine and BofDirSelected number
                    // lines against the same array, starting at 1.
                    csResult.Append(dirHandler.Entries.Length.ToString());
                }
                else
                {
                    csResult.Append(((short)-1).ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofDirLine(TasCmdIdentifier cmdIdentifier)
            /// <summary>
            /// Finds the first entry whose name equals Params[0], ignoring case. Reply is its
            /// 1-based line, or 0.
            /// </summary>
            public void BofDirLine(TasCmdIdentifier cmdIdentifier)
            {
                int res = 0;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.FILE_MANAGER);
                IFileHandler dirHandler = plugInData.PlugIn as IFileHandler;
                if (dirHandler != null)
                {
                    string[] entries = dirHandler.Entries;
                    for (int i = 0; i < entries.Length; i++)
                    {
                        // Params[0] must exist, or the lookup throws. The status is 0 even when
                        // nothing matched or no handler exists.
                        if (string.Compare(entries[i], cmdIdentifier.Params[0], true) == 0)
                        {
                            res = i + 1;
                            break;
                        }
                    }
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                csResult.Append(res.ToString());
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofDirSelected(TasCmdIdentifier cmdIdentifier)
            /// <summary>
            /// Reports the 1-based position of the selected entry in the file handler's list.
            /// Otherwise status -1 with position 0.
            /// </summary>
            public void BofDirSelected(TasCmdIdentifier cmdIdentifier)
            {
                int nSel = -1;
                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.FILE_MANAGER);
                IFileHandler dirHandler = plugInData.PlugIn as IFileHandler;
                if (dirHandler != null)
                {
                    string selText = dirHandler.GetSelection(false, true);
                    string[] entries = dirHandler.Entries;
                    for (int i = 0; i < entries.Length; ++i)
                    {
                        // Unlike BofDirLine, this is an exact, case-sensitive comparison with the
                        // text from GetSelection(false, true). If several entries equal it, the
                        // first one wins.
                        if (entries[i] == selText)
                        {
                            nSel = i + 1;
                            break;
                        }
                    }
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                if (nSel > -1)
                {
                    csResult.Append(((short)0).ToString());
                    csResult.Append('\x0001');
                    csResult.Append(nSel.ToString());
                }
                else
                {
                    csResult.Append(((short)-1).ToString());
                    csResult.Append('\x0001');
                    csResult.Append(((int)0).ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            // --------------------------------------------------
            // WindowLayout / Display
            // --------------------------------------------------

            #region public void BofViewExist(TasCmdIdentifier cmdIdentifier)
            public void BofViewExist(TasCmdIdentifier cmdIdentifier)
            {
                IWindowLayouter windowLayouter = (IWindowLayouter)m_PlugIn.KRCModel.GetService
                            (typeof(IWindowLayouter));

                // The answer is 1 when the layouter returns a display for the APP_VIEW placement,
                // and 0 when it returns null.
                bool bExist = (windowLayouter.GetDisplay(DispPlacement.APP_VIEW) != null);

                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (bExist)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            #region public void BofDisplayFocused(TasCmdIdentifier cmdIdentifier)
            public void BofDisplayFocused(TasCmdIdentifier cmdIdentifier)
            {
                string dispFocKrl;
                IWindowLayouter windowLayouter = (IWindowLayouter)m_PlugIn.KRCModel.GetService
                            (typeof(IWindowLayouter));

                // The placement of the current panel maps to 1 for MAIN_VIEW, 2 for APP_VIEW, 3
                // for USER_MENU_VIEW, and 0 for any other placement.
                switch (windowLayouter.CurrentPanelPlacement)
                {
                    // Trennung von Window (0) und allen andern Layouts
                    // nicht möglich

                    case DispPlacement.MAIN_VIEW:
                        dispFocKrl = "1";
                        break;
                    case DispPlacement.APP_VIEW:
                        dispFocKrl = "2";
                        break;
                    case DispPlacement.USER_MENU_VIEW:
                        dispFocKrl = "3";
                        break;
                    default:
                        dispFocKrl = "0";
                        break;
                }
                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');

                csResult.Append(dispFocKrl);
                csResult.Append('\x0004'); // end of transmission
                m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            // --------------------------------------------------
            // VarDevCoor
            // --------------------------------------------------

            #region public void BofVarCor(TasCmdIdentifier cmdIdentifier)
            public void BofVarCor(TasCmdIdentifier cmdIdentifier)
            {
                bool VarCorrectActive = false;
                Type statusKeyTesterType = m_PlugIn.KRCModel.Commands.GetType();
                if (statusKeyTesterType == null)
                {
                    throw new Exception
                        ("TasCmdImp.BofVarCor: Could not get command impl type!");
                }

                // The variable correction control is found by reflection on the Commands object,
                // like the status keys. A missing field throws, but a null value or one that is
                // not a Control is reported as 0.
                FieldInfo fieldVarCorrection = statusKeyTesterType.GetField("varCorrection",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fieldVarCorrection == null)
                {
                    throw new Exception("TasCmdImp.BofVarCor: Could not get varCorrection member!");
                }

                Control varCorrection = fieldVarCorrection.GetValue(m_PlugIn.KRCModel.Commands) as Control;
                VarCorrectActive = (varCorrection != null) && varCorrection.Visible;

                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (VarCorrectActive)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                m_PlugIn.RespondToTasClients(csResult.ToString());
            }
            #endregion

            /// <summary>
            /// Sets the plug-in's m_UpdateLst flag from Params[0] and replies with the resulting
            /// value.
            /// </summary>
            public void SetLogFlag(TasCmdIdentifier cmdIdentifier)
            {
                // Any non-zero number, negatives included, turns the flag on; only 0 turns it off.
                // Non-numeric text or a missing parameter throws before the flag changes.
                int Value = int.Parse(cmdIdentifier.Params[0]);

                if (Value == 0)
                {
                    m_PlugIn.m_UpdateLst = false;
                }
                else
                {
                    m_PlugIn.m_UpdateLst = true;
                }

                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');
                csResult.Append(((short)0).ToString());
                csResult.Append('\x0001');
                if (m_PlugIn.m_UpdateLst)
                {
                    csResult.Append(1.ToString());
                }
                else
                {
                    csResult.Append(0.ToString());
                }
                csResult.Append('\x0004'); // end of transmission
                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }

            /// <summary>
            /// Searches the messages for the first line whose text contains the search string,
            /// ignoring case, and replies with its 1-based number, or 0 if none matches.
            /// </summary>
            public void BofFindMsgLine( TasCmdIdentifier cmdIdentifier )
            {
                string findText = string.Empty;
                int number = 0;
                int i = 0;

                // All parameters are joined with '|' into one search string, the same separator
                // that joins the parts of each message line below. Params ["!", "1234"] become
                // "!|1234".
                for (i = 0; i < cmdIdentifier.Params.Length; i++)
                {
                    findText += cmdIdentifier.Params[i];
                    if ((i + 1) < cmdIdentifier.Params.Length)
                    {
                        findText = findText + '|';
                    }
                }

                IPlugInLoader plugInLoader = (IPlugInLoader)this.m_PlugIn.KRCModel.GetService
                    (typeof(IPlugInLoader));
                PlugInData plugInData = plugInLoader.GetPrimaryPlugIn(PlugInRole.MESSAGE_DISPLAY);
                IMessageSink mschink = plugInData.PlugIn as IMessageSink;

                StringBuilder csResult = new StringBuilder();
                csResult.Append(cmdIdentifier.ID.ToString());
                csResult.Append('>');

                if (mschink != null)
                {
                    int CntMessages = mschink.Messages.Length;
                    for (i = 0; i < CntMessages; i++)
                    {
                        StringBuilder lineText = new StringBuilder();
                        string typeMsg = string.Empty;

                        // Type codes are the same as in BofMsgText.
                        switch (mschink.Messages[i].Type)
                        {
                            case MessageData.MessageTypes.Message:
                                typeMsg = "!";
                                break;
                            case MessageData.MessageTypes.Diagnose:
                                typeMsg = "?";
                                break;
                            case MessageData.MessageTypes.Wait:
                                typeMsg = "Wait";
                                break;
                            case MessageData.MessageTypes.Information:
                                typeMsg = "i";
                                break;
                            case MessageData.MessageTypes.StopMessage:
                                typeMsg = "STOP";
                                break;
                            case MessageData.MessageTypes.None:
                                typeMsg = string.Empty;
                                break;
                        }

                        // Each line is built as type|number|source|text, without the time that
                        // BofMsgText can include, so search strings must follow this order.
                        lineText.Append(typeMsg);
                        lineText.Append('|');

                        lineText.Append(mschink.Messages[i].MessageNo.ToString());

                        string dbModule = mschink.Messages[i].DBModuleName;
                        string dbSource = mschink.Messages[i].Source;
                        string preMsg =
                            this.m_PlugIn.KRCModel.Language.GetLanguageString
                            (dbModule, dbSource);

                        // A one-character source translation is dropped, as in BofMsgLine.
                        if (preMsg.Length == 1)
                        {
                            preMsg = string.Empty;
                        }

                        lineText.Append('|');
                        lineText.Append(preMsg);


                        string dbMsg = mschink.Messages[i].DBMessage;
                        string fullMsg =
                            this.m_PlugIn.KRCModel.Language.GetLanguageString
                            (dbModule, dbMsg);
                        lineText.Append('|');
                        lineText.Append(fullMsg);

                        int len = mschink.Messages[i].Parameter.Length;
                        if (len > 0)
                        {
                            for (int j = 0; j < len; j++)
                            {
                                string strParam = "%" + (j + 1).ToString();
                                string msgParam = mschink.Messages[i].Parameter[j];
                                string dbMsgParam = this.m_PlugIn.KRCModel.Language.GetLanguageString(dbModule, msgParam);
                                // Replace runs on the whole line, so a "%n" inside the type,
                                // number or source part is replaced as well. Every parameter is
                                // translated before insertion.
                                lineText.Replace(strParam, dbMsgParam);
                            }
                        }

                        // Both the line and the search string are upper-cased, so the match
                        // ignores case. With no parameters the search string is empty, IndexOf
                        // returns 0, and the first message matches.
                        string tempText = lineText.ToString().ToUpper();
                        int found = tempText.IndexOf(findText.ToUpper());
                        if (found != -1)
                        {
                            number = i + 1;
                            break;
                        }
                    }
                    // Status 0 is sent whenever a sink exists, whether or not a line was found.
                    // Without a sink, status -1 is sent, yet unlike BofMsgCount the separator and
                    // the number 0 still follow.
                    csResult.Append(((short)0).ToString());
                }
                else
                {
                    csResult.Append(((short)-1).ToString());
                }
                
                csResult.Append('\x0001');
                csResult.Append(number.ToString());
                csResult.Append('\x0004'); // end of transmission

                this.m_PlugIn.RespondToTasClients(csResult.ToString());
            }
    }
}
