// Stand-in for the HMI's loader and window layout services (BelneVel.Loader, BelneVel.WindowLayout),
// which the stand-in HMI's main window provides.
using BelneVel.PlugIn;

namespace BelneVel.Loader
{
	public interface IPlugInLoader
	{
		PlugInData GetPrimaryPlugIn(PlugInRole role);
	}

	public class PlugInData
	{
		/// <summary>
		/// The loaded display of the role asked for, or null when there is none.
		/// </summary>
		public readonly PlugInBase PlugIn;

		public PlugInData(PlugInBase plugIn)
		{
			PlugIn = plugIn;
		}
	}
}

namespace BelneVel.WindowLayout
{
	public interface IWindowLayouter
	{
		PlugInBase CurrentDisplay { get; }
		DispPlacement CurrentPanelPlacement { get; }
		PlugInBase GetDisplay(DispPlacement placement);
	}
}
