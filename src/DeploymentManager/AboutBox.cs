/*
 * Builds the about form in code with a fixed-size label and an OK button. The button is the
 * AcceptButton and carries DialogResult.OK, so Enter or a click closes the form with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Talrelor.DeploymentManager.Properties;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// AboutBox: the box opened from the "About DM" item of the system menu, with the
	/// application's name and version.
	/// </summary>
	public class AboutBox : Form
	{
		private Label labelProduct;
		private Button buttonOK;

		public AboutBox()
		{
			this.labelProduct = new Label();
			this.buttonOK = new Button();

			// Three lines: the application name, the ICS text and the assembly version, for
			// example 1.2.0.0.
			this.labelProduct.Text = Resources.AppName + Environment.NewLine + Resources.TalrelorICS + Environment.NewLine
				+ typeof(AboutBox).Assembly.GetName().Version.ToString();
			this.labelProduct.Location = new Point(12, 12);
			this.labelProduct.Size = new Size(316, 60);

			this.buttonOK.Text = "OK";
			this.buttonOK.Location = new Point(253, 80);
			this.buttonOK.DialogResult = DialogResult.OK;
			this.buttonOK.Click += new EventHandler(this.buttonOK_Click);

			this.Controls.Add(this.labelProduct);
			this.Controls.Add(this.buttonOK);
			this.AcceptButton = this.buttonOK;
			this.ClientSize = new Size(340, 115);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Icon = Resources.Talrelor;
			this.Text = Resources.AppName;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			// Close also ends the form when it is shown modelessly, where the button's
			// DialogResult alone would not.
			this.Close();
		}
	}
}
