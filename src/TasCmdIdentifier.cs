using System;

namespace BelneVel.Tas
{
	/// <summary>
	/// Turns one received line of the form "id&gt;param|param..." into a short id and a parameter
	/// array.
	/// </summary>
	public class TasCmdIdentifier
	{
		protected short	m_nProcId;
		protected string[]	m_arrParams;

		// Konstante deklarationen
		private const char	TAS_RESULT_END		= '\x01';
		private const char	TAS_PARAM_END		= '|';
		private const char	TAS_PROC_END		= '>';

		/// <summary>
		/// return array with parameter from TasCommand
		/// </summary>
		public string[] Params
		{
			get {return m_arrParams;}
		}

		public object ID
		{
			get{return m_nProcId;}
		}

		public TasCmdIdentifier(string strTasLine)
		{
			// Any failure (null line, no '>', or an id that is not a number or is outside short
			// range) is swallowed, leaving ID 0 and Params null.
			try 
			{
				String[] strTmp = new String[2];

				// Splitting into at most two parts keeps any later '>' inside the parameter text.
				// For example "145>a|b\x01" gives id 145 and params "a", "b", "".
				strTmp = strTasLine.Split(new char[] {TAS_PROC_END}, 2);

				m_nProcId = Int16.Parse(strTmp[0]);

				if (strTmp[1].Length > 0)
				{
					m_arrParams = strTmp[1].Split(TAS_PARAM_END, TAS_RESULT_END);
				}
				
			} 
			catch (Exception) 
			{
			}
		}

		// Die Überschreibung der Equals-Methode ist für das Suchen über 
		// die IndexOf-Methode der CmdArray-Liste notwendig.
		public override bool Equals(object obj)
		{
			// Only the id takes part in equality, matching GetHashCode.
			TasCmdIdentifier cmd = (TasCmdIdentifier)obj;

			if (!ID.Equals(cmd.ID))
			{
				return false;
			}
			return true;
		}

		// Überschriebene Funktion, um alle verwendeten Tas Kommandos zu 
		// identifizieren
		public override int GetHashCode()
		{
			return m_nProcId.GetHashCode();
		}
	}
}
