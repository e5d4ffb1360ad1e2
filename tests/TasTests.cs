/*
 * Drives the plug-in over TCP on loopback port 5223, inside the HMI that HmiFixture starts, and
 * checks each reply against what the displays hold. A message ends with byte 4, and a reply reads
 * "code>status", followed by fields that each begin with byte 1. Display state is read and changed
 * only through m_Hmi.Ui, because the UI thread owns the controls. One fixture serves every test
 * and tests never run in parallel, so each test that changes the HMI's state sets it back before
 * returning.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

using BelneVel.Hmi;
using BelneVel.KRCInterpreter;
using BelneVel.PlugIn;
using BelneVel.PlugIn.Editor;
using Xunit;

namespace BelneVel.Tas.Tests
{
	/// <summary>
	/// The fixture is created once for the class, so user mode, selections, edit modes and loaded
	/// displays carry over from one test to the next unless a test restores them.
	/// </summary>
	public class TasTests : IClassFixture<HmiFixture>
	{
		private HmiFixture m_Hmi;

		public TasTests(HmiFixture hmi)
		{
			m_Hmi = hmi;
		}

		/// <summary>
		/// Each call opens its own connection and closes it once the reply up to byte 4 is in, so
		/// replies to later messages from other clients never reach it; Read gives up after the
		/// client's 10-second receive time-out.
		/// </summary>
		private string Send(string message)
		{
			using (TasTestClient client = new TasTestClient())
			{
				return client.Send(message);
			}
		}

		/// <summary>
		/// Single throws unless exactly one display of that type is loaded, which holds everywhere
		/// except between the unload and reload in CommandsAnswerWithoutTheirDisplays.
		/// </summary>
		private T Display<T>() where T : PlugInBase
		{
			return m_Hmi.Ui(() => m_Hmi.Form.PlugIns.OfType<T>().Single());
		}

		private string[] StatusLines()
		{
			TasPlugIn plugIn = Display<TasPlugIn>();
			// The plug-in's status list is its only ListBox, and its lines are copied on the UI
			// thread.
			return m_Hmi.Ui(() => plugIn.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray());
		}

		private void Focus(PlugInBase display)
		{
			// Select raises Enter, and the form records the display from that event as its current
			// one; the focus checks of commands 146, 162 and 202 depend on this.
			m_Hmi.Ui(() => display.Select());
		}

		[Fact]
		public void HmiStartsThePlugInAndClosingStopsIt()
		{
			TasPlugIn plugIn = Display<TasPlugIn>();
			Assert.Equal(DispMode.Normal, plugIn.DisplayMode);
			Assert.Equal(CmdBarMode.Hidden, plugIn.CommandBarMode);
			Assert.True(m_Hmi.Ui(() => plugIn.Visible));
			// User mode 20, set by the HMI at start, answers user group 2.
			Assert.Equal("135>0\u00012", Send("135>"));
			// It listens on loopback only: this machine's network addresses are refused.
			foreach (IPAddress address in NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
				.Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
			{
				Assert.Throws<SocketException>(() => new TcpClient(address.ToString(), 5223));
			}

			// Closing the form unloads and disposes every display, and the port is then refused;
			// Start below brings up a new HMI and waits until the port accepts again, so the
			// following tests still have one.
			m_Hmi.Ui(() => m_Hmi.Form.Close());
			Assert.True(plugIn.IsDisposed);
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5223));
			m_Hmi.Start();
		}

		[Fact]
		public void RepliesGoToAllClientsAndClosedOnesAreDropped()
		{
			using (TasTestClient first = new TasTestClient())
			using (TasTestClient second = new TasTestClient())
			{
				// This client connects and closes at once, and the pause gives the plug-in time to
				// see that. Replies must still reach both open clients.
				new TasTestClient().Dispose();
				Thread.Sleep(300);
				// "206>1" first turns logging on so that the 135 reply is listed, and "206>0"
				// turns it off again. The count of 2 below is one Out line for each open client,
				// with none for the closed one.
				foreach (string message in new[] { "206>1", "135>", "206>0" })
				{
					first.Write(message + "\u0004");
					// Only the first client writes, yet the second must read the same reply.
					Assert.Equal(first.Read(), second.Read());
				}
			}
			// The status list has one Out line for each client that the reply went to.
			Assert.Equal(2, StatusLines().Count(line => line.Contains(" Out: 135>0\u00012")));
		}

		[Fact]
		public void ByteFourEndsEachMessageWhetherSplitOrJoined()
		{
			using (TasTestClient client = new TasTestClient())
			{
				// One message split over two writes, and two messages joined in one write, must
				// give two replies in order.
				client.Write("13");
				Thread.Sleep(200);
				client.Write("5>\u0004" + "133>\u0004");
				Assert.Equal("135>0\u00012", client.Read());
				Assert.StartsWith("133>0\u0001File|", client.Read());
			}
		}

		[Fact]
		public void UnknownUnparsableOrFailingCommandsAnswerMinusOne()
		{
			// An unknown code answers -1, and text without a code and '>' answers under code 0.
			Assert.Equal("999>-1", Send("999>"));
			Assert.Equal("0>-1", Send("no command"));
			// Logging is on only so that the failing command's exception text reaches the status
			// list.
			Send("206>1");
			Assert.Equal("148>-1", Send("148>!"));
			Send("206>0");
			Assert.Contains(StatusLines(), line => line.Contains("Index was outside the bounds of the array"));
		}

		[Fact]
		public void SetLogFlagTurnsTheStatusListOnAndOff()
		{
			// The value field follows the new flag: 1 after "206>1", 0 after "206>0". Once logging
			// is off, the line count stays the same.
			Assert.Equal("206>0\u00011", Send("206>1"));
			Send("133>");
			Assert.Contains(StatusLines(), line => line.EndsWith(" In: 133>"));
			Assert.Contains(StatusLines(), line => line.Contains(" Out: 133>0\u0001File|"));
			Assert.Equal("206>0\u00010", Send("206>0"));
			int count = StatusLines().Length;
			Send("133>");
			Assert.Equal(count, StatusLines().Length);
		}

		[Fact]
		public void BofStatusKeyAnswersTheNamedKey()
		{
			// Key names ignore case, and an array key takes a 0-based index after '|', so
			// "MoveStatKey|2" is the third movement key, "Tool".
			Assert.Equal("129>0\u00011\u00011\u00010\u0001100%\u0001", Send("129>Ov_ProStatKey"));
			Assert.Equal("129>0\u00011\u00011\u00012\u0001Base\u0001", Send("129>coordstatkey"));
			Assert.Equal("129>0\u00011\u00011\u00010\u0001Tool\u0001", Send("129>MoveStatKey|2"));
			// The mode key sends state 1 as 0, and whether it can take focus as enabled.
			Assert.Equal("129>0\u00011\u00011\u00010\u0001T1\u0001", Send("129>ModeStatKey"));
			// Disabling the mode key turns the third field from 1 to 0, and the key is enabled
			// again afterwards.
			m_Hmi.Ui(() => m_Hmi.Form.Commands.leftStatusKeyBar.modeStatKey.Enabled = false);
			Assert.Equal("129>0\u00011\u00010\u00010\u0001T1\u0001", Send("129>ModeStatKey"));
			m_Hmi.Ui(() => m_Hmi.Form.Commands.leftStatusKeyBar.modeStatKey.Enabled = true);
		}

		[Fact]
		public void BofStatusKeyFailsOnAnUnknownKeyOrIndex()
		{
			Assert.Equal("129>-1", Send("129>NoSuchKey"));
			// Index 4 lies past the four parameter keys (0 to 3), and an array key named without
			// an index also fails.
			Assert.Equal("129>-1", Send("129>ParaStatKey|4"));
			Assert.Equal("129>-1", Send("129>ParaStatKey"));
		}

		[Fact]
		public void BofMenuItemAnswersTheNamedItem()
		{
			// Program sits at index 1 with handle 101 and push set; Commands sits at index 5 with
			// handle 105 and log set. An unknown name still answers status 0, with -1 for the
			// index and the handle.
			Assert.Equal("132>0\u00011\u00011\u00011\u00011\u00011\u00010\u0001101", Send("132>Program"));
			Assert.Equal("132>0\u00011\u00015\u00011\u00010\u00010\u00010\u0001105", Send("132>Commands"));
			Assert.Equal("132>0\u00010\u0001-1\u00010\u00011\u00010\u00010\u0001-1", Send("132>NoSuchItem"));
		}

		[Fact]
		public void BofMenuBarAndSoftKeyBarAnswerTheirKeys()
		{
			Assert.Equal("133>0\u0001File|Program|Configure|Monitor|Setup|Commands|Help", Send("133>"));
			// The last field holds one character per state 0 to 6 from CheckState: States 0x11
			// sets bits 0 and 4, giving "1000100".
			Assert.Equal("134>0\u0001Select|New|Archive|Delete|Open|Edit\u0001Navigator\u00011000100", Send("134>"));
		}

		[Fact]
		public void BofUserGroupMapsTheUserMode()
		{
			// User modes 20, 10 and 30 map to groups 2, 1 and 0, and the mode is set back to 20 at
			// the end.
			Assert.Equal("135>0\u00012", Send("135>"));
			m_Hmi.Ui(() => m_Hmi.Form.Model.UserMode = 10);
			Assert.Equal("135>0\u00011", Send("135>"));
			m_Hmi.Ui(() => m_Hmi.Form.Model.UserMode = 30);
			Assert.Equal("135>0\u00010", Send("135>"));
			m_Hmi.Ui(() => m_Hmi.Form.Model.UserMode = 20);
		}

		[Fact]
		public void BofStatusBarAnswersLocksInterpretersAndDrives()
		{
			Robot robot = m_Hmi.Form.Model.Robot;
			// Interpreter states come back as "#P_" plus the upper-case state name, and the field
			// between them follows DrivesReady (1, then 0).
			Assert.Equal("137>0\u00010\u00010\u0001#P_STOP\u00011\u0001#P_ACTIVE", Send("137>"));
			m_Hmi.Ui(() =>
			{
				robot.Interpreters[0].ProgramState = ProgramStates.Reset;
				robot.Interpreters[1].ProgramState = ProgramStates.Free;
				robot.DrivesReady = false;
			});
			Assert.Equal("137>0\u00010\u00010\u0001#P_RESET\u00010\u0001#P_FREE", Send("137>"));
			m_Hmi.Ui(() =>
			{
				robot.Interpreters[0].ProgramState = ProgramStates.Stop;
				robot.Interpreters[1].ProgramState = ProgramStates.Active;
				robot.DrivesReady = true;
			});
		}

		[Fact]
		public void MessageWindowCommandsAnswerItsState()
		{
			MessageWindow messages = Display<MessageWindow>();
			Assert.Equal("144>0\u00011", Send("144>"));
			Assert.Equal("145>0\u00014", Send("145>"));
			Assert.Equal("147>-1\u00010", Send("147>"));
			m_Hmi.Ui(() => messages.List.SelectedIndex = 2);
			Assert.Equal("147>0\u00013", Send("147>"));
			m_Hmi.Ui(() => messages.List.SelectedIndex = -1);
			Focus(messages);
			Assert.Equal("146>0\u00011", Send("146>"));
			Focus(Display<ProgramEditor>());
			Assert.Equal("146>0\u00010", Send("146>"));
		}

		[Fact]
		public void BofMsgLineMatchesTypeNumberSourceAndText()
		{
			// Lines are 1-based and 0 means no match. Type letters and source ignore case. Text is
			// compared with the parameters filled in: A1 is looked up as "axis 1", while the
			// literal T1 stays as it is.
			Assert.Equal("148>0\u00012", Send("148>!|1002"));
			Assert.Equal("148>0\u00011", Send("148>stop|1|kss"));
			Assert.Equal("148>0\u00010", Send("148>!|1002|SPS"));
			Assert.Equal("148>0\u00012", Send("148>!|1002|KSS|Software limit switch axis 1 reached"));
			Assert.Equal("148>0\u00013", Send("148>I|20|KSS|Mode T1 selected"));
			Assert.Equal("148>0\u00010", Send("148>I|20|KSS|Mode T2 selected"));
		}

		[Fact]
		public void BofMsgTextBuildsTheLineLessTheMaskedFields()
		{
			string time = m_Hmi.Form.Model.Messages[1].DateTime.ToLongTimeString();
			Assert.Equal("149>0\u0001!|" + time + "|1002|KSS|Software limit switch axis 1 reached", Send("149>2"));
			Assert.Equal("149>0\u0001|20|KSS|Mode T1 selected", Send("149>3|3"));
			Assert.Equal("149>-1", Send("149>5"));
			Assert.Equal("149>-1", Send("149>0"));
		}

		[Fact]
		public void BofFindMsgLineFindsTheFirstLineHoldingTheText()
		{
			Assert.Equal("150>0\u00014", Send("150>wait|5"));
			Assert.Equal("150>0\u00012", Send("150>AXIS 1"));
			Assert.Equal("150>0\u00010", Send("150>no such text"));
		}

		[Fact]
		public void BofEditorAnswersModeFocusCursorAndPointer()
		{
			ProgramEditor editor = Display<ProgramEditor>();
			Focus(editor);
			string line = "  PTP HOME Vel=100 % DEFAULT";
			// The caret sits before the first "PTP", after two spaces, so the column is 2 minus
			// the index of the last '\n' (-1 within its line), which gives 3.
			Assert.Equal("180>0\u00011\u00011\u00012\u00013\u0001" + line + "\u0001" + line + "\u00012\u0001", Send("180>"));
			m_Hmi.Ui(() => editor.DebugMode = DebugModes.Details);
			Focus(Display<FileManager>());
			// With debug mode Details and the focus on the file manager, the second field becomes
			// 2 and the third 0.
			Assert.StartsWith("180>0\u00012\u00010\u0001", Send("180>"));
			m_Hmi.Ui(() => editor.DebugMode = DebugModes.Nothing);
			// Any other edit mode answers the error block alone.
			m_Hmi.Ui(() => editor.EditMode = EditModes.Expert);
			Assert.Equal("180>0\u00010\u00010\u00010\u00010\u0001\u0001\u00010\u0001", Send("180>"));
			m_Hmi.Ui(() => editor.EditMode = EditModes.Nothing);
		}

		[Fact]
		public void FileManagerCommandsAnswerItsState()
		{
			FileManager files = Display<FileManager>();
			// The file manager answers 160 with 1 while loaded; 165 is empty until an entry is
			// selected, and then gives the full path under ProgramFolder.
			Assert.Equal("160>0\u00011", Send("160>"));
			Assert.Equal("165>0\u0001", Send("165>"));
			m_Hmi.Ui(() => files.List.SelectedIndex = 2);
			Assert.Equal("165>0\u0001" + Path.Combine(m_Hmi.Form.Model.ProgramFolder, "Demo.src"), Send("165>"));
			m_Hmi.Ui(() => files.List.SelectedIndex = -1);
			Focus(files);
			Assert.Equal("162>0\u00011", Send("162>"));
			Focus(Display<ProgramEditor>());
			Assert.Equal("162>0\u00010", Send("162>"));
		}

		[Fact]
		public void BofDirCountCountsTheEntries()
		{
			// The folder R1 holds three entries.
			Assert.Equal("161>0\u00013", Send("161>"));
		}

		[Fact]
		public void BofDirSelectedAnswersTheSelectedLine()
		{
			FileManager files = Display<FileManager>();
			// The selection answers -1 when there is none, and the 1-based line otherwise.
			Assert.Equal("163>-1\u00010", Send("163>"));
			m_Hmi.Ui(() => files.List.SelectedIndex = 1);
			Assert.Equal("163>0\u00012", Send("163>"));
			m_Hmi.Ui(() => files.List.SelectedIndex = -1);
		}

		[Fact]
		public void BofDirLineFindsTheEntryByName()
		{
			// Names ignore case but need the extension. Sorted without case, Cell.src is entry 2.
			Assert.Equal("164>0\u00012", Send("164>cell.SRC"));
			Assert.Equal("164>0\u00010", Send("164>Cell"));
		}

		[Fact]
		public void BofVarCorAnswersWhetherTheWindowIsShown()
		{
			// The variable correction window starts hidden.
			Assert.Equal("178>0\u00010", Send("178>"));
			m_Hmi.Ui(() => m_Hmi.Form.Commands.varCorrection.Show());
			Assert.Equal("178>0\u00011", Send("178>"));
			m_Hmi.Ui(() => m_Hmi.Form.Commands.varCorrection.Hide());
		}

		[Fact]
		public void ViewCommandsAnswerTheLayout()
		{
			Assert.Equal("195>0\u00011", Send("195>"));
			Focus(Display<ProgramEditor>());
			// 202 answers the current display's DispPlacement value: MAIN_VIEW 1, APP_VIEW 2, Main
			// 0.
			Assert.Equal("202>0\u00011", Send("202>"));
			Focus(Display<FileManager>());
			Assert.Equal("202>0\u00012", Send("202>"));
			Focus(Display<MessageWindow>());
			Assert.Equal("202>0\u00010", Send("202>"));
		}

		[Fact]
		public void CommandsAnswerWithoutTheirDisplays()
		{
			foreach (PlugInBase display in new PlugInBase[] {
				Display<MessageWindow>(), Display<ProgramEditor>(), Display<FileManager>() })
			{
				// The three HMI displays are unloaded, which leaves the plug-in alone.
				m_Hmi.Ui(() => m_Hmi.Form.UnloadPlugIn(display));
			}
			try
			{
				// With no displays, each command still answers: the "is loaded" checks give 0,
				// counts and lookups give -1, and the editor block is all zeros.
				Assert.Equal("144>0\u00010", Send("144>"));
				Assert.Equal("145>-1", Send("145>"));
				Assert.Equal("150>-1\u00010", Send("150>KSS"));
				Assert.Equal("180>0\u00010\u00010\u00010\u00010\u0001\u0001\u00010\u0001", Send("180>"));
				Assert.Equal("160>0\u00010", Send("160>"));
				Assert.Equal("161>-1", Send("161>"));
				Assert.Equal("163>-1\u00010", Send("163>"));
				Assert.Equal("195>0\u00010", Send("195>"));
			}
			finally
			{
				m_Hmi.Ui(() =>
				{
					// Reloading in finally gives later tests new displays, so selections and
					// editor modes start over even when an assertion above fails.
					m_Hmi.Form.LoadPlugIn(typeof(MessageWindow));
					m_Hmi.Form.LoadPlugIn(typeof(ProgramEditor));
					m_Hmi.Form.LoadPlugIn(typeof(FileManager));
				});
			}
		}
	}
}
