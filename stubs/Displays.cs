// Stand-in for the HMI's own displays and their interfaces: the message window
// (BelneVel.PlugIn.MessageSink), the program editor (BelneVel.PlugIn.XEditor, .Editor) and the
// file manager (BelneVel.PlugIn.FileHandler). Only what the plug-in and the stand-in HMI use.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using BelneVel.KRCModel.Messages;
using BelneVel.PlugIn;
using BelneVel.PlugIn.Editor;
using BelneVel.PlugIn.FileHandler;
using BelneVel.PlugIn.MessageSink;
using BelneVel.PlugIn.XEditor;

namespace BelneVel.PlugIn.MessageSink
{
	public interface IMessageSink
	{
		MessageData[] Messages { get; }
		MessageData[] SelectedMessages { get; }
	}
}

namespace BelneVel.PlugIn.Editor
{
	public enum DebugModes { Nothing, Details }
	public enum EditModes { Nothing, DataLists, Expert }
}

namespace BelneVel.PlugIn.XEditor
{
	public interface IXEditor
	{
		DebugModes DebugMode { get; }
		EditModes EditMode { get; }
		int CursorLine { get; }
		int CursorColumn { get; }
		string LineContents { get; }
		string InstrLine { get; }
		int InstrPointer { get; }
	}
}

namespace BelneVel.PlugIn.FileHandler
{
	public interface IFileHandler
	{
		/// <summary>
		/// The names that the file manager shows, in order.
		/// </summary>
		string[] Entries { get; }
		string GetSelection(bool withPath, bool withExtension);
	}
}

namespace BelneVel.Hmi
{
	/// <summary>
	/// Lists the HMI's messages, one line each; its selection is the list's.
	/// </summary>
	[PlugInPlacement(DispPlacement.Main), PlugInQuality(PlugInRole.MESSAGE_DISPLAY)]
	public class MessageWindow : PlugInBase, IMessageSink
	{
		private MessageData[] m_Messages = new MessageData[0];
		public readonly ListBox List = new ListBox();

		public MessageWindow(DispMode displayMode, CmdBarMode commandBarMode) : base(displayMode, commandBarMode)
		{
			Size = new System.Drawing.Size(720, 110);
			List.Dock = DockStyle.Fill;
			Controls.Add(List);
		}

		protected override void OnConnection()
		{
			m_Messages = ((KrcModel)krcModel).Messages.ToArray();
			foreach (MessageData msg in m_Messages)
			{
				List.Items.Add(msg.Type + " " + msg.MessageNo + " "
					+ krcModel.Language.GetLanguageString(msg.DBModuleName, msg.DBMessage));
			}
		}

		public MessageData[] Messages
		{
			get { return m_Messages; }
		}

		public MessageData[] SelectedMessages
		{
			get
			{
				MessageData[] selected = new MessageData[List.SelectedIndices.Count];
				for (int i = 0; i < selected.Length; i++)
				{
					selected[i] = m_Messages[List.SelectedIndices[i]];
				}
				return selected;
			}
		}
	}

	/// <summary>
	/// Shows a program; cursor line and column (both 1-based) come from the text and its caret.
	/// </summary>
	[PlugInPlacement(DispPlacement.MAIN_VIEW), PlugInQuality(PlugInRole.XEDITOR)]
	public class ProgramEditor : PlugInBase, IXEditor
	{
		public readonly TextBox ProgramText = new TextBox();
		public DebugModes DebugMode { get; set; }
		public EditModes EditMode { get; set; }
		public int InstrPointer { get; set; }

		public ProgramEditor(DispMode displayMode, CmdBarMode commandBarMode) : base(displayMode, commandBarMode)
		{
			Size = new System.Drawing.Size(360, 260);
			ProgramText.Multiline = true;
			ProgramText.Dock = DockStyle.Fill;
			Controls.Add(ProgramText);
		}

		/// <summary>
		/// Opens the program Cell.src of the model's folder, with the caret and the instruction
		/// pointer on its first motion.
		/// </summary>
		protected override void OnConnection()
		{
			ProgramText.Text = File.ReadAllText(Path.Combine(((KrcModel)krcModel).ProgramFolder, "Cell.src"));
			ProgramText.Select(ProgramText.Text.IndexOf("PTP"), 0);
			InstrPointer = 3;
		}

		private string[] Lines
		{
			get { return ProgramText.Text.Replace("\r\n", "\n").Split('\n'); }
		}

		public int CursorLine
		{
			get { return ProgramText.Text.Substring(0, ProgramText.SelectionStart).Split('\n').Length; }
		}

		public int CursorColumn
		{
			get
			{
				string before = ProgramText.Text.Substring(0, ProgramText.SelectionStart);
				return before.Length - before.LastIndexOf('\n');
			}
		}

		public string LineContents
		{
			get { return Lines[CursorLine - 1]; }
		}

		public string InstrLine
		{
			get { return Lines[InstrPointer - 1]; }
		}
	}

	/// <summary>
	/// Lists the entries of a folder, sorted by name; its selection is the list's.
	/// </summary>
	[PlugInPlacement(DispPlacement.APP_VIEW), PlugInQuality(PlugInRole.FILE_MANAGER)]
	public class FileManager : PlugInBase, IFileHandler
	{
		public readonly ListBox List = new ListBox();
		private string m_Folder;

		public FileManager(DispMode displayMode, CmdBarMode commandBarMode) : base(displayMode, commandBarMode)
		{
			Size = new System.Drawing.Size(240, 260);
			List.Dock = DockStyle.Fill;
			Controls.Add(List);
		}

		protected override void OnConnection()
		{
			m_Folder = ((KrcModel)krcModel).ProgramFolder;
			string[] entries = Directory.GetFileSystemEntries(m_Folder);
			Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
			foreach (string entry in entries)
			{
				List.Items.Add(Path.GetFileName(entry));
			}
		}

		public string[] Entries
		{
			get { return List.Items.Cast<string>().ToArray(); }
		}

		public string GetSelection(bool withPath, bool withExtension)
		{
			if (List.SelectedItem == null)
			{
				return string.Empty;
			}
			string name = (string)List.SelectedItem;
			if (!withExtension)
			{
				name = Path.GetFileNameWithoutExtension(name);
			}
			return withPath ? Path.Combine(m_Folder, name) : name;
		}
	}
}
