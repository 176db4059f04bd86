using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// DesignablePanel: base of the wizard pages. It holds the button flags the controller reads,
	/// the action chosen on the start page, and the logo strip at the top of every page.
	/// </summary>
	public class DesignablePanel : UserControl, IWizardPanel
	{
		protected bool prev;
		protected bool next;
		protected bool finish;
		protected bool cancel;
		protected Panel pnlLogo;

		private WizardController wizardControllerRef;
		private bool linkInstall;
		private bool installAction;
		private bool removeAction;

		public DesignablePanel()
		{
			this.pnlLogo = new Panel();
			this.pnlLogo.Name = "pnlLogo";
			this.pnlLogo.Dock = DockStyle.Top;
			this.pnlLogo.Height = 60;
			this.pnlLogo.BackgroundImage = Talrelor.DeploymentManager.Properties.Resources.TalrelorLogo3;
			this.pnlLogo.BackgroundImageLayout = ImageLayout.None;
			this.Controls.Add(this.pnlLogo);
		}

		/// <summary>
		/// Called each time the panel is shown, before it is added to the dialog.
		/// </summary>
		public virtual void InitComponent()
		{
		}

		[Browsable(false)]
		public WizardController WizardControllerRef
		{
			get { return this.wizardControllerRef; }
			set { this.wizardControllerRef = value; }
		}

		[Browsable(false)]
		public bool LinkInstall
		{
			set { this.linkInstall = value; }
		}

		[Browsable(false)]
		public bool NavigateNext
		{
			set { this.next = value; }
		}

		[Browsable(false)]
		public bool ShowLinkInstall
		{
			get { return this.linkInstall; }
		}

		[Browsable(false)]
		public bool ShowNavigatePrevious
		{
			get { return this.prev; }
		}

		[Browsable(false)]
		public bool ShowNavigateNext
		{
			get { return this.next; }
		}

		[Browsable(false)]
		public bool ShowNavigateCancel
		{
			get { return this.cancel; }
		}

		[Browsable(false)]
		public bool ShowNavigateFinish
		{
			get { return this.finish; }
		}

		[Browsable(false)]
		public bool InstallAction
		{
			get { return this.installAction; }
			set { this.installAction = value; }
		}

		[Browsable(false)]
		public bool RemoveAction
		{
			get { return this.removeAction; }
			set { this.removeAction = value; }
		}
	}
}
