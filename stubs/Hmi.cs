// Stand-in for the HMI, the operator panel that hosts the plug-in: its model and its main window,
// which loads the plug-in assembly named on the command line the way the HMI loads a plug-in,
// shows it beside the HMI's own displays and status keys, and connects it to the model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using BelneVel.AxControls;
using BelneVel.KRCInterpreter;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot;
using BelneVel.Loader;
using BelneVel.PlugIn;
using BelneVel.WindowLayout;

namespace BelneVel.Hmi
{
	public class Robot : IRobot
	{
		public Interpreter[] Interpreters { get; set; }
		public bool DrivesReady { get; set; }
	}

	/// <summary>
	/// The robot model with the HMI's state: commands, user mode, language, messages, robot and the
	/// folder that the file manager shows.
	/// </summary>
	public class KrcModel : IKRCModel
	{
		public object Commands { get; set; }
		public int UserMode { get; set; }
		public Language Language { get; set; }
		public readonly List<MessageData> Messages = new List<MessageData>();
		public readonly Robot Robot = new Robot();
		public string ProgramFolder;
		private Dictionary<Type, object> m_Services = new Dictionary<Type, object>();

		public KrcModel(HmiForm hmi)
		{
			m_Services[typeof(IRobot)] = Robot;
			m_Services[typeof(IPlugInLoader)] = hmi;
			m_Services[typeof(IWindowLayouter)] = hmi;
		}

		public object GetService(Type serviceType)
		{
			object service;
			return m_Services.TryGetValue(serviceType, out service) ? service : null;
		}
	}

	public class HmiForm : Form, IPlugInLoader, IWindowLayouter
	{
		public readonly KrcModel Model;
		public readonly Commands Commands = new Commands();
		public readonly List<PlugInBase> PlugIns = new List<PlugInBase>();
		private FlowLayoutPanel m_Displays = new FlowLayoutPanel();
		private PlugInBase m_CurrentDisplay;
		private string m_PlugInPath;

		[STAThread]
		public static void Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: BelneVel.Hmi.exe PLUGIN.dll");
				return;
			}
			Application.Run(new HmiForm(args[0]));
		}

		public HmiForm(string plugInPath)
		{
			m_PlugInPath = plugInPath;
			Text = "HMI";
			Size = new System.Drawing.Size(1120, 700);
			m_Displays.Dock = DockStyle.Fill;
			Commands.leftStatusKeyBar.Dock = DockStyle.Top;
			Commands.rightStatusKeyBar.Dock = DockStyle.Top;
			Controls.AddRange(new Control[] { m_Displays, Commands.rightStatusKeyBar, Commands.leftStatusKeyBar });
			m_Displays.Controls.Add(Commands.varCorrection);

			string[] menu = { "File", "Program", "Configure", "Monitor", "Setup", "Commands", "Help" };
			for (int i = 0; i < menu.Length; i++)
			{
				Commands.menuBar.Items.Add(new KeyItem(menu[i], (short)(100 + i)));
			}
			Commands.menuBar.Items[1].Push = true;
			Commands.menuBar.Items[4].Enabled = false;
			Commands.menuBar.Items[5].Log = true;
			string[] softKeys = { "Select", "New", "Archive", "Delete", "Open", "Edit" };
			for (int i = 0; i < softKeys.Length; i++)
			{
				Commands.softKeyBar.Items.Add(new KeyItem(softKeys[i], (short)(200 + i)));
			}
			Commands.softKeyBar.Items[0].Radio = true;
			Commands.softKeyBar.LineIdent = "Navigator";
			Commands.softKeyBar.States = 0x11;

			Model = new KrcModel(this);
			Model.Commands = Commands;
			Model.UserMode = 20;
			Model.Robot.Interpreters = new Interpreter[] {
				new Interpreter { ProgramState = ProgramStates.Stop }, new Interpreter { ProgramState = ProgramStates.Active } };
			Model.Robot.DrivesReady = true;
			Model.ProgramFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "R1");
			Model.Language = new Language();
			Model.Language.Add("KSS", "Kss", "KSS");
			Model.Language.Add("KSS", "Sps", "SPS");
			Model.Language.Add("KSS", "EmergencyStop", "Emergency stop");
			Model.Language.Add("KSS", "SwLimit", "Software limit switch %1 reached");
			Model.Language.Add("KSS", "A1", "axis 1");
			Model.Language.Add("KSS", "Mode", "Mode %1 selected");
			Model.Language.Add("KSS", "WaitInput", "Waiting for input %1");
			Model.Messages.Add(new MessageData(MessageData.MessageTypes.StopMessage, 1, "KSS", "Kss",
				"EmergencyStop", new string[0], new bool[0]));
			Model.Messages.Add(new MessageData(MessageData.MessageTypes.Message, 1002, "KSS", "Kss",
				"SwLimit", new string[] { "A1" }, new bool[] { true }));
			Model.Messages.Add(new MessageData(MessageData.MessageTypes.Information, 20, "KSS", "Kss",
				"Mode", new string[] { "T1" }, new bool[] { false }));
			Model.Messages.Add(new MessageData(MessageData.MessageTypes.Wait, 5, "KSS", "Sps",
				"WaitInput", new string[] { "12" }, new bool[] { false }));
		}

		/// <summary>
		/// Loads the HMI's displays and the plug-in, and selects the editor.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			LoadPlugIn(typeof(MessageWindow));
			PlugInBase editor = LoadPlugIn(typeof(ProgramEditor));
			LoadPlugIn(typeof(FileManager));
			foreach (Type type in Assembly.LoadFrom(m_PlugInPath).GetExportedTypes())
			{
				if (type.IsSubclassOf(typeof(PlugInBase)) && !type.IsAbstract)
				{
					LoadPlugIn(type);
				}
			}
			editor.Select();
		}

		/// <summary>
		/// Creates a display with the modes of its placement attribute, shows it and connects it.
		/// </summary>
		public PlugInBase LoadPlugIn(Type type)
		{
			PlugInPlacementAttribute placement = Placement(type);
			PlugInBase plugIn = (PlugInBase)Activator.CreateInstance(type, placement.DisplayMode, placement.CommandBarMode);
			plugIn.Enter += delegate { m_CurrentDisplay = plugIn; };
			m_Displays.Controls.Add(plugIn);
			PlugIns.Add(plugIn);
			plugIn.Connect(Model);
			return plugIn;
		}

		public void UnloadPlugIn(PlugInBase plugIn)
		{
			plugIn.Disconnect();
			PlugIns.Remove(plugIn);
			m_Displays.Controls.Remove(plugIn);
			if (m_CurrentDisplay == plugIn)
			{
				m_CurrentDisplay = null;
			}
			plugIn.Dispose();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			foreach (PlugInBase plugIn in PlugIns.ToArray())
			{
				UnloadPlugIn(plugIn);
			}
			base.OnFormClosed(e);
		}

		private static PlugInPlacementAttribute Placement(Type type)
		{
			return (PlugInPlacementAttribute)Attribute.GetCustomAttribute(type, typeof(PlugInPlacementAttribute));
		}

		public PlugInData GetPrimaryPlugIn(PlugInRole role)
		{
			PlugInBase found = PlugIns.Find(plugIn => ((PlugInQualityAttribute)Attribute.GetCustomAttribute(
				plugIn.GetType(), typeof(PlugInQualityAttribute))).Role == role);
			return new PlugInData(found);
		}

		public PlugInBase CurrentDisplay
		{
			get { return m_CurrentDisplay; }
		}

		public DispPlacement CurrentPanelPlacement
		{
			get { return m_CurrentDisplay == null ? DispPlacement.Main : Placement(m_CurrentDisplay.GetType()).Placement; }
		}

		public PlugInBase GetDisplay(DispPlacement placement)
		{
			return PlugIns.Find(plugIn => Placement(plugIn.GetType()).Placement == placement);
		}
	}
}
