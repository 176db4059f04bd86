using System;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// LineFrame: the etched line that separates the navigation buttons from the panels.
	/// </summary>
	public class LineFrame : Control
	{
		public LineFrame()
		{
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			ControlPaint.DrawBorder3D(e.Graphics, 0, 0, this.Width, 2, Border3DStyle.Etched, Border3DSide.Top);
			base.OnPaint(e);
		}
	}
}
