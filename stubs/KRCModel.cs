// Stand-in for the HMI's robot model (BelneVel.KRCModel and its parts): the model interface, its
// language table, the robot with its interpreters, and the message data. Only what the plug-in uses.
using System;
using System.Collections.Generic;

using BelneVel.KRCInterpreter;

namespace BelneVel.KRCModel
{
	public interface IKRCModel : IServiceProvider
	{
		object Commands { get; }
		int UserMode { get; }
		Language Language { get; }
	}

	/// <summary>
	/// Texts by module and key; a key that the table lacks stands for itself.
	/// </summary>
	public class Language
	{
		private Dictionary<string, string> m_Texts = new Dictionary<string, string>();

		public void Add(string module, string key, string text)
		{
			m_Texts[module + "|" + key] = text;
		}

		public string GetLanguageString(string module, string key)
		{
			string text;
			return m_Texts.TryGetValue(module + "|" + key, out text) ? text : key;
		}
	}
}

namespace BelneVel.KRCInterpreter
{
	public enum ProgramStates { Free, Reset, Active, Stop, End }

	public class Interpreter
	{
		public ProgramStates ProgramState;
	}
}

namespace BelneVel.KRCModel.Robot
{
	public interface IRobot
	{
		Interpreter[] Interpreters { get; }
		bool DrivesReady { get; }
	}
}

namespace BelneVel.KRCModel.Messages
{
	public class MessageData
	{
		public enum MessageTypes { None, Message, Information, StopMessage, Diagnose, Wait }

		public MessageTypes Type;
		public int MessageNo;
		public string DBModuleName;
		public string DBMessage;
		public string Source;
		public string[] Parameter;
		public bool[] AreParamsDB;
		public DateTime DateTime = DateTime.Now;

		public MessageData(MessageTypes type, int messageNo, string module, string source, string message,
			string[] parameter, bool[] areParamsDB)
		{
			Type = type;
			MessageNo = messageNo;
			DBModuleName = module;
			Source = source;
			DBMessage = message;
			Parameter = parameter;
			AreParamsDB = areParamsDB;
		}
	}
}
