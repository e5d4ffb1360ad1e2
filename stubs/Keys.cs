// Stand-in for the HMI's key controls (BelneVel.AxControls, BelneVel.AxMoveStatKeyLib) and for its
// Commands object, whose parts the plug-in finds by field name: the menu and soft-key bars, the
// left and right status key bars, and the variable correction window.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using BelneVel.AxControls;
using BelneVel.AxMoveStatKeyLib;

namespace BelneVel.AxControls
{
	public interface IStatusKey
	{
		short State { get; }
		string Value { get; }
	}

	public interface IKeyBarTest
	{
		string ButtonNames { get; }
		string LineIdent { get; }
		bool CheckState(short state);
		void GetMenuInfo(string name, ref bool enabled, ref bool visible, ref bool log, ref bool push,
			ref bool radio, ref short handle, ref short index);
	}

	/// <summary>
	/// A status key shows its value.
	/// </summary>
	public class StatusKey : Label, IStatusKey
	{
		public short State { get; set; }

		public string Value
		{
			get { return Text; }
			set { Text = value; }
		}

		public StatusKey(string value, short state)
		{
			Value = value;
			State = state;
			AutoSize = true;
			BorderStyle = BorderStyle.FixedSingle;
		}
	}

	public class KeyItem
	{
		public string Name;
		public bool Enabled = true;
		public bool Visible = true;
		public bool Log;
		public bool Push;
		public bool Radio;
		public short Handle;

		public KeyItem(string name, short handle)
		{
			Name = name;
			Handle = handle;
		}
	}

	/// <summary>
	/// A bar of named keys: the menu bar or the soft-key bar. Bit n of States is state n.
	/// </summary>
	public class KeyBar : IKeyBarTest
	{
		public readonly List<KeyItem> Items = new List<KeyItem>();
		public string LineIdent { get; set; }
		public int States;

		public string ButtonNames
		{
			get { return string.Join("|", Items.ConvertAll(item => item.Name).ToArray()); }
		}

		public bool CheckState(short state)
		{
			return (States & (1 << state)) != 0;
		}

		public void GetMenuInfo(string name, ref bool enabled, ref bool visible, ref bool log, ref bool push,
			ref bool radio, ref short handle, ref short index)
		{
			int i = Items.FindIndex(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
			if (i < 0)
			{
				return;
			}
			KeyItem found = Items[i];
			enabled = found.Enabled;
			visible = found.Visible;
			log = found.Log;
			push = found.Push;
			radio = found.Radio;
			handle = found.Handle;
			index = (short)i;
		}
	}
}

namespace BelneVel.AxMoveStatKeyLib
{
	public class AxModeStatKey : StatusKey
	{
		public AxModeStatKey(string value, short state) : base(value, state)
		{
		}
	}
}

namespace BelneVel.Hmi
{
	public class LeftStatusKeyBar : FlowLayoutPanel
	{
		public AxModeStatKey modeStatKey = new AxModeStatKey("T1", 1);
		public StatusKey stepStatKey = new StatusKey("GO", 0);

		public LeftStatusKeyBar()
		{
			AutoSize = true;
			Controls.AddRange(new Control[] { modeStatKey, stepStatKey });
		}
	}

	public class RightStatusKeyBar : FlowLayoutPanel
	{
		public StatusKey externalAxisStatkey = new StatusKey("E1", 0);
		public StatusKey[] movementStatKeys = {
			new StatusKey("Axes", 1), new StatusKey("World", 0), new StatusKey("Tool", 0), new StatusKey("Base", 0) };
		public StatusKey dominateStatKey = new StatusKey("Rob", 0);
		public StatusKey coordinatesStatKey = new StatusKey("Base", 2);
		public StatusKey[] parameterStatKeys = {
			new StatusKey("Tool 1", 0), new StatusKey("Base 2", 0), new StatusKey("Load 3", 0), new StatusKey("Ipo 4", 0) };
		public StatusKey overrideProgramStatKey = new StatusKey("100%", 0);
		public StatusKey overrideJoggingStatKey = new StatusKey("10%", 0);

		public RightStatusKeyBar()
		{
			AutoSize = true;
			Controls.Add(externalAxisStatkey);
			Controls.AddRange(movementStatKeys);
			Controls.AddRange(new Control[] { dominateStatKey, coordinatesStatKey });
			Controls.AddRange(parameterStatKeys);
			Controls.AddRange(new Control[] { overrideProgramStatKey, overrideJoggingStatKey });
		}
	}

	/// <summary>
	/// The HMI's command object; the plug-in reads its fields by name.
	/// </summary>
	public class Commands
	{
		public KeyBar menuBar = new KeyBar();
		public KeyBar softKeyBar = new KeyBar();
		public LeftStatusKeyBar leftStatusKeyBar = new LeftStatusKeyBar();
		public RightStatusKeyBar rightStatusKeyBar = new RightStatusKeyBar();
		public GroupBox varCorrection = new GroupBox { Text = "Variable correction", Visible = false };
	}
}
