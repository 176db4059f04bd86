using System;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// PanelEx: a panel that can be given a transparent background.
	/// </summary>
	public class PanelEx : Panel
	{
		public PanelEx()
		{
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
		}
	}
}
