using System;
using System.Collections;

namespace BelneVel.Tas
{
	/// <summary>
	/// Dispatch table from command id to handler. Lookups use the boxed short from
	/// TasCmdIdentifier.ID, so keys must be boxed shorts too: a boxed int 145 never matches a boxed
	/// short 145.
	/// </summary>
	public class TasCmdMap
	{
		private Hashtable m_commands = new Hashtable();

		public TasCmdMap()
		{

		}


		public void Add(TasCmdMapItem cmd)
		{
			// Hashtable.Add throws on a duplicate key, so each id can be registered only once.
			m_commands.Add(cmd.Key, cmd);
		}

		public void AddRange(TasCmdMapItem[] cmds)
		{
			for (int i = 0; i < cmds.GetLength(0); ++i)
			{
				this.Add(cmds[i]);
			}
		}

		public void Remove(TasCmdMapItem cmd)
		{
			m_commands.Remove(cmd.Key);
		}

		/// <summary>
		/// Entfernt alle Elemente aus der Liste
		/// </summary>
		public void Clear()
		{
			m_commands.Clear();
		}

		/// <summary>
		/// Fähre das Kommando aus, das in der CmdMap registriert wurde
		/// </summary>
		/// <param name="cmdIdentifier"></param>
		public void Invoke(TasCmdIdentifier cmdIdentifier)
		{
			// Gibt es das angeforderte Befehl?
			TasCmdMapItem cmd = (TasCmdMapItem)m_commands[cmdIdentifier.ID];

			// Wenn die Befehl vorhanden ist, ausführen
			if (cmd != null)
			{
				cmd.Invoke(cmdIdentifier);
			}
			else
			{
				// Unknown ids end here, including id 0 from a line that failed to parse.
				throw new Exception("TasCmdMap.Invoke: Invalid command!");
			}
		}
	}
}
