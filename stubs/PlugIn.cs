// Stand-in for the HMI's plug-in interface (BelneVel.PlugIn): the base class that every display of
// the HMI derives from, its attributes and enums. Only what the plug-in and the stand-in HMI use.
using System;
using System.Windows.Forms;

using BelneVel.KRCModel;

namespace BelneVel.PlugIn
{
	public enum DispPlacement { Main, MAIN_VIEW, APP_VIEW, USER_MENU_VIEW }
	public enum DispMode { Normal }
	public enum CmdBarMode { Hidden }
	public enum PlugInRole { Data, MESSAGE_DISPLAY, XEDITOR, FILE_MANAGER }
	public enum PlugInLoadingType { Static }

	/// <summary>
	/// Where the HMI places a display, and the modes it creates it with.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class PlugInPlacementAttribute : Attribute
	{
		public readonly DispPlacement Placement;
		public DispMode DisplayMode;
		public CmdBarMode CommandBarMode;

		public PlugInPlacementAttribute(DispPlacement placement)
		{
			Placement = placement;
		}
	}

	/// <summary>
	/// The role by which the HMI's loader finds a display.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class PlugInQualityAttribute : Attribute
	{
		public readonly PlugInRole Role;
		public PlugInLoadingType LoadingType;
		public bool CanUnLoad;

		public PlugInQualityAttribute(PlugInRole role)
		{
			Role = role;
		}
	}

	public class PlugInBase : UserControl
	{
		protected IKRCModel krcModel;

		public readonly DispMode DisplayMode;
		public readonly CmdBarMode CommandBarMode;

		public PlugInBase(DispMode displayMode, CmdBarMode commandBarMode)
		{
			DisplayMode = displayMode;
			CommandBarMode = commandBarMode;
		}

		/// <summary>
		/// The HMI hands the plug-in its model and connects it.
		/// </summary>
		public void Connect(IKRCModel model)
		{
			krcModel = model;
			OnConnection();
		}

		public void Disconnect()
		{
			OnDisconnection();
		}

		protected virtual void OnConnection()
		{
		}

		protected virtual void OnDisconnection()
		{
		}
	}
}
