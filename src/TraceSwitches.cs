using System.Diagnostics;

namespace BelneVel.Tas
{
	/// <summary>
	/// Trace switches of the plug-in; their levels come from the host's config file.
	/// </summary>
	public class TraceSwitches
	{
		public static readonly TraceSwitch General = new TraceSwitch("General", "BelneVel.Tas");
	}
}
