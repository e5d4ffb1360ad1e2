/*
 * Hosts a UI plug-in that accepts TAS clients over TCP, turns each received line into a
 * TasCmdIdentifier and dispatches it through a TasCmdMap to handlers on TasCmdImpl. OnConnection
 * starts DoListen on a background thread; DoListen accepts clients, registers them in m_Clients
 * and hooks their events. Received lines are marshalled to the UI thread by OnLineReceivedAsync,
 * and OnLineReceived logs and dispatches them, replying with an error code when dispatch fails.
 * m_Clients is shared across threads under a lock, while lstStatus is only touched on the UI
 * thread and only when m_UpdateLst is set. Dispose and OnDisconnection stop the listener, which
 * ends the accept loop.
 */
using System;
using System.Security.Cryptography;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text;

using BelneVel.KRCModel;
using BelneVel.KRCInterpreter;
using BelneVel.KRCModel.Robot;
using BelneVel.PlugIn;

namespace BelneVel.Tas
{
	[PlugInPlacement(DispPlacement.Main, DisplayMode = DispMode.Normal, CommandBarMode = CmdBarMode.Hidden), PlugInQuality(PlugInRole.Data, 
		 LoadingType = PlugInLoadingType.Static, CanUnLoad = false)]
	public class TasPlugIn : BelneVel.PlugIn.PlugInBase
	{
		// Delegate deklaration für lstStatus.BeginInvoke
		public delegate void DisplayInvoker(string t);

		internal BelneVel.KRCModel.IKRCModel KRCModel 
		{ 
			get { return (IKRCModel) base.krcModel; } 
		}

		internal BelneVel.KRCModel.Robot.IRobot Robot 
		{ 
			get 
			{
				// The robot service is fetched once from the model and cached; while krcModel is
				// null, this returns whatever is cached, which is null unless a robot was fetched
				// earlier.
				if((base.krcModel != null) && (this.robot == null))
				{
					this.robot = (IRobot) ((IServiceProvider) base.krcModel).GetService(typeof(IRobot));
				}
				return this.robot;
			} 
		}

		// Konstante Deklaration
		internal const short BUFFER_SIZE	= 8192;
		internal const short PORT_ID		= 5223;
		/// <summary>
		/// Ends every reply sent to clients, as in the error reply built in OnLineReceived.
		/// </summary>
		internal const char TAS_DELIMITER_END	= '\x04';
		internal const char TAS_RESULT_END		= '\x01';
		internal const char TAS_PARAM_END		= '|';
		internal const char TAS_PROC_END		= '>';

		// Aufzählungsdeklaration
		internal enum ETasProcId : int
		{
			/// <summary>
			/// These are the numeric prefixes that come before '&gt;' in an incoming line. Each is
			/// cast to short when it is registered, and their order here does not matter because
			/// dispatch is a keyed lookup.
			/// </summary>
			eBofStatusKey		= 129,
			eBofMenuItem		= 132,
			eBofMenuBar			= 133,
			eBofSoftKeyBar		= 134,
			eBofUserGroup		= 135,
			eBofStatusBar		= 137,
			eBofMsgExist		= 144,
			eBofMsgCount		= 145,
			eBofMsgFocused		= 146,
			eBofMsgSelected		= 147,
			eBofMsgLine			= 148,
			eBofMsgText			= 149,
			eBofFindMsgLine		= 150,
			eBofEditor			= 180,
			eBofDirExist		= 160,
			eBofDirCount		= 161,
			eBofDirFocused		= 162,
			eBofDirSelected		= 163,
			eBofDirLine			= 164,
			eBofDirText			= 165,
			eBofVarCor			= 178,
			eBofViewExist		= 195,
			eBofDisplayFocused	= 202,
			eSetLogFlag			= 206
		};

		/// <summary>
		/// eErr is cast to short and written as "-1" into the error reply.
		/// </summary>
		internal enum ETasFuncRetValue : int
		{
			eErr = -1,
			eOk  = 0
		};
		// Ende Aufzählungsdeklaration

		protected TasCmdImpl m_CmdImpl;
		/// <summary>
		/// Keys are boxed shorts, so they must match the boxed Int16 that TasCmdIdentifier.ID
		/// returns.
		/// </summary>
		protected TasCmdMap	m_CmdMap;

		// Flag = True lstStatus und KnownIssue Update
		public bool m_UpdateLst;

		// Private Memer
		private BelneVel.KRCModel.Robot.IRobot robot;


		/// <summary>
		/// Only UpdateStatus writes to this list, and it must run on the UI thread.
		/// </summary>
		private System.Windows.Forms.ListBox lstStatus;

		// Multiple Socketclient Handling
		private Hashtable m_Clients		= new Hashtable();

		// Network
		private System.Net.Sockets.TcpListener m_TcpListener;
		private System.Threading.Thread m_Thread;

 
		private System.ComponentModel.Container components = null;

		public TasPlugIn(DispMode DispMode, CmdBarMode CommandBarMode) : 
			base(DispMode, CommandBarMode)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Use of Invoke / BeginInvoke
			this.CreateHandle();

			// Implementierung aller Callback Methoden
			m_CmdImpl = new TasCmdImpl(this);

			// The map is filled in the constructor, before OnConnection can start the listener, so
			// no line reaches an empty map. CreateHandle above gives the control a window handle,
			// so Invoke and InvokeRequired work from the listener and client threads.
			m_CmdMap = new TasCmdMap();
			// Each key is cast to short because a boxed int never equals a boxed short, and such
			// an entry would never be found. Hashtable.Add throws on a duplicate id, which would
			// abort construction.
			m_CmdMap.AddRange(new TasCmdMapItem[] {
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofStatusKey, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofStatusKey)), 
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofSoftKeyBar, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofSoftKeyBar)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMenuItem, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMenuItem)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMenuBar, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMenuBar)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofUserGroup, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofUserGroup)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofStatusBar, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofStatusBar)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMsgExist, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMsgExist)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMsgCount, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMsgCount)),		
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMsgFocused, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMsgFocused)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMsgSelected, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMsgSelected)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMsgLine, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMsgLine)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofMsgText, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofMsgText)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofEditor, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofEditor)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofDirExist, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofDirExist)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofDirCount, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofDirCount)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofDirFocused, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofDirFocused)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofDirSelected, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofDirSelected)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofDirLine, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofDirLine)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofDirText, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofDirText)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofVarCor, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofVarCor)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofViewExist, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofViewExist)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofDisplayFocused, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofDisplayFocused)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eSetLogFlag, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.SetLogFlag)),
						new TasCmdMapItem((short)TasPlugIn.ETasProcId.eBofFindMsgLine, new TasCmdMapItem.TasCmdDelegate(m_CmdImpl.BofFindMsgLine))
					});

		}
		#region PlugIn Methods

		// Anpassungen für eine sichern Serverbeendigung
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// Alle Listener schließen
				if (m_TcpListener != null)
				{
					// Stopping the listener makes the AcceptTcpClient call that blocks in DoListen
					// throw, which ends its loop through the catch.
					m_TcpListener.Stop();
				}
			}
			base.Dispose( disposing );
		}

		protected override void OnConnection()
		{
			base.OnConnection();

			// Listen-Thread starten
			m_Thread = new System.Threading.Thread(new System.Threading.ThreadStart(DoListen));
			m_Thread.IsBackground = true;
			m_Thread.Start();

			// Logged once the thread has started; the port is bound later on that thread, and a
			// bind failure is only traced there.
			UpdateStatus("Listener started");
		}

		protected override void OnDisconnection()
		{
			// Alle Listener schließen
			if (m_TcpListener != null)
			{
				m_TcpListener.Stop();
			}
			
			base.OnDisconnection();
		}

		private void InitializeComponent()
		{
			this.lstStatus = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// lstStatus
			// 
			this.lstStatus.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right;
			this.lstStatus.HorizontalScrollbar = true;
			this.lstStatus.Location = new System.Drawing.Point(8, 24);
			this.lstStatus.Name = "lstStatus";
			this.lstStatus.Size = new System.Drawing.Size(344, 342);
			this.lstStatus.TabIndex = 1;
			// 
			// TasPlugIn
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lstStatus});
			this.Name = "TasPlugIn";
			this.Size = new System.Drawing.Size(360, 376);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Must run on the UI thread because it touches lstStatus; other threads reach it through
		/// Invoke. Nothing is shown unless m_UpdateLst is set, and selecting the newest item keeps
		/// the latest line in view.
		/// </summary>
		public void UpdateStatus(string t)
		{
			if (m_UpdateLst)
			{
				lstStatus.Items.Add(t);
				lstStatus.SetSelected(lstStatus.Items.Count - 1, true); 
			}
		}

		// Um u.a. auf mehr als einen Tas ClientServer zu lauschen
		public void DoListen()
		{
			try
			{
				// The listener is created on this thread, so a failure to bind the port ends up in
				// this method's catch.
				m_TcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, PORT_ID);
				// Nur Port 5223 aktiv
				// Bound to loopback, so only clients on this machine can send commands.
				m_TcpListener.Start();

				if (TraceSwitches.General.TraceInfo)
				{
					System.Diagnostics.Trace.WriteLine("Tas DoListen() started!");
				}

				while (true)
				{
					// AcceptTcpClient blocks until a client connects, and every client gets its
					// own TasClient.
					TasClient c = new TasClient(m_TcpListener.AcceptTcpClient());

					// Events um auf die Socket Events von Tas Socket Server zu reagieren
					c.ConnectedEvent	+= new ConnectedDelegate(this.OnConnected);
					c.DisconnectedEvent += new DisconnectedDelegate(this.OnDisconnected);
					// The handlers are attached before c.Start(), so any event raised after the
					// client starts reaches this plug-in.
					c.LineReceivedEvent += new LineReceivedDelegate(this.OnLineReceivedAsync);

					// The table is locked because OnDisconnected and RespondToTasClients use it
					// from other threads. Hashtable.Add throws on a duplicate c.ID, which would
					// end this accept loop.
					lock (m_Clients)
						m_Clients.Add(c.ID, c);
					c.Start();

					// UpdateStatus nur vom UI-Thread her aufrufen, sonst dead-lock mit wait_any von mail_file_exists
					if (InvokeRequired)
					{
						// Invoke is synchronous, so the listener waits until the UI thread has
						// logged before it accepts the next client.
						this.Invoke(new DisplayInvoker(this.UpdateStatus), new Object[]{"New connection"});
					} 
					else
					{
						UpdateStatus("New connection");
					}
				}
			} 
			catch (Exception e)
			{
				if (TraceSwitches.General.TraceError)
				{
					string strTraceMessage = String.Format("Tas DoListen() failed! \n {0}", e.Message);
					System.Diagnostics.Trace.WriteLine(strTraceMessage);
				}
			}
		}

		// Client hat sich verbunden
		private void OnConnected(TasClient c)
		{
			try 
			{
				if (TraceSwitches.General.TraceInfo)
				{
					string strTraceMessage = String.Format("Tas OnConnected() with Id: {0}", c.ID);
					System.Diagnostics.Trace.WriteLine(strTraceMessage);
				}

				// UpdateStatus nur vom UI-Thread her aufrufen, sonst dead-lock mit wait_any von mail_file_exists
				if (InvokeRequired)
				{
					this.Invoke(new DisplayInvoker(this.UpdateStatus), new Object[]{"Connected: " + c.ID});
				} 
				else
				{
					UpdateStatus("Connected: " + c.ID);
				}
			} 
			catch (Exception e)
			{
				if (TraceSwitches.General.TraceError)
				{
					string strTraceMessage = String.Format(
						"Tas UpdateStatus() failed! (OnConnected) \n {0}", e.Message);

					System.Diagnostics.Trace.WriteLine(strTraceMessage);
				}
			}

		}

		// Client hat sich verabschiedet
		private void OnDisconnected(TasClient c)
		{
			try
			{
				if (TraceSwitches.General.TraceWarning)
				{
					string strTraceMessage = String.Format("Tas OnDisconnected() with Id: {0}", c.ID);
					System.Diagnostics.Trace.WriteLine(strTraceMessage);
				}

				// UpdateStatus nur vom UI-Thread her aufrufen, sonst dead-lock mit wait_any von mail_file_exists
				if (InvokeRequired)
				{
					this.Invoke(new DisplayInvoker(this.UpdateStatus), new Object[]{"Disconnected: " + c.ID});
				} 
				else
				{
					UpdateStatus("Disconnected: " + c.ID);
				}
				// Removing the client under the same lock stops RespondToTasClients from sending
				// to it.
				lock (m_Clients)
					m_Clients.Remove(c.ID);	
			}
			catch (Exception e)
			{
				if (TraceSwitches.General.TraceError)
				{
					string strTraceMessage = String.Format(
						"Tas UpdateStatus() failed! (OnDisconnected) \n {0}", e.Message);
					System.Diagnostics.Trace.WriteLine(strTraceMessage);
				}
			}
		}

		// Realiserung eines yield, kann in Debug Version verwendet werden
		private void OnLineReceivedAsync(TasClient c, string t)
		{
			try 
			{
				// Trace-Ausgabe
				if (TraceSwitches.General.TraceVerbose)
				{
					string strTraceMessage = String.Format("Tas OnLineReceivedAsync() with Id: {0} Text:{1}", c.ID, t);
					System.Diagnostics.Trace.WriteLine(strTraceMessage);
				}

				// UpdateStatus nur vom UI-Thread her aufrufen, sonst dead-lock mit wait_any von mail_file_exists
				if (InvokeRequired)
				{
					// Invoke blocks the calling thread until OnLineReceived has finished on the UI
					// thread, so the command handler runs there.
					this.Invoke(new LineReceivedDelegate(this.OnLineReceived), new Object[]{c, t});
				} 
				else
				{
					OnLineReceived(c, t);
				}
			}
			catch (Exception e)
			{
				if (TraceSwitches.General.TraceError)
				{
					string strTraceMessage = String.Format("Tas OnLineReceivedAsync() failed! \n {0}", e.Message);
					System.Diagnostics.Trace.WriteLine(strTraceMessage);
				}              
			}
		}

		// Command-Identifizierung
		private void OnLineReceived(TasClient c, string t)
		{
			string strTraceMessage;

			// For a line "145>x" received at 10:15:30.042 UTC, the log entry reads "10:15:30'42
			// In: 145>x" (the exact time format depends on the culture). The milliseconds are not
			// zero-padded.
			DateTime date = DateTime.UtcNow;
			System.Text.StringBuilder strLog = new System.Text.StringBuilder();
			strLog.Append(date.ToLongTimeString());
			strLog.Append("\'");
			strLog.Append(date.Millisecond.ToString());
			strLog.Append(" In: ");
			strLog.Append(t);

			UpdateStatus(strLog.ToString());
			// The builder is emptied so the error path can reuse it for the reply.
			strLog.Remove(0, strLog.Length);

			// The constructor swallows parse errors. For "abc" the id stays 0, which has no entry,
			// so the map throws and the error path runs. For "145" with no '>', the id 145 still
			// dispatches while Params stays null.
			TasCmdIdentifier cmdIdentifier = new TasCmdIdentifier(t);

			try
			{
				// Throws when no handler is registered under cmdIdentifier.ID, and it also passes
				// on any exception the handler throws.
				m_CmdMap.Invoke(cmdIdentifier);
			}
			catch (Exception e)
			{
				if (TraceSwitches.General.TraceError)
				{
					strTraceMessage = String.Format("Tas OnLineReceived.Run(): Tas Command \"{0}\" failed!", t);
					System.Diagnostics.Trace.Fail(strTraceMessage, e.ToString());
				}

				UpdateStatus(e.Message);
				// Each stack trace line becomes a separate status entry.
				if (e.StackTrace.Length > 0)
				{
					string[] strMessage = e.StackTrace.Split('\n');

					for (int c1 = 0; c1 < strMessage.Length; ++c1)
					{
						UpdateStatus(strMessage[c1]);
					}
				}

				// For an unknown id 999, the reply is "999>-1" followed by '\x04'.
				strLog.Append(cmdIdentifier.ID.ToString());
				strLog.Append('>');
				strLog.Append(((short)ETasFuncRetValue.eErr).ToString());
				strLog.Append(TAS_DELIMITER_END);
				// The reply goes to every connected client, not only to the one that sent the
				// line.
				RespondToTasClients(strLog.ToString());
			}

		}

		/// <summary>
		/// Logs one "Out" line per connected client and sends t unchanged to each of them; with no
		/// clients, nothing is logged or sent.
		/// </summary>
		public void RespondToTasClients(string t)
		{
			DateTime date = DateTime.UtcNow;

			// Clients connect and disconnect on other threads
			lock (m_Clients)
			foreach (DictionaryEntry client in m_Clients)
			{
				// Every client's entry uses the same timestamp, taken once before the loop.
				string strTimeStamp = date.ToLongTimeString() + "\'" + date.Millisecond.ToString();

				if (InvokeRequired)
				{
					TasPlugIn.DisplayInvoker d = new TasPlugIn.DisplayInvoker(this.UpdateStatus);
					Invoke(d, new Object[]{strTimeStamp + " Out: " + t});
				} 
				else
				{
					UpdateStatus(strTimeStamp + " Out: " + t);
				}

				TasClient c = (TasClient)client.Value;
				c.Send(t);
			}
		
		}
	}
}
