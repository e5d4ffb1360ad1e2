/*
 * Pairs a lookup key with a delegate so that TasCmdMap can store it under Key and call it; Invoke
 * passes the parsed command line on to the delegate, and throws when no delegate was given.
 */
using System;

namespace BelneVel.Tas
{
	public class TasCmdMapItem
	{
		public readonly object Key;

		/// <summary>
		/// Kommandoaufruf 
		/// </summary>
		/// <param name="cmdIdentifier"></param>
		public delegate void TasCmdDelegate(TasCmdIdentifier cmdIdentifier);

		public readonly TasCmdDelegate Command;

		public TasCmdMapItem(object key, TasCmdDelegate command)
		{
			Key = key;
			Command = command;
		}

		public void Invoke(TasCmdIdentifier cmdIdentifier)
		{
			if (this.Command != null)
			{
				this.Command(cmdIdentifier);
			}
			else
			{
				throw new Exception("TasCmdMapItem.Invoke: Invalid command!");
			}
		}
	}
}
