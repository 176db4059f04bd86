/*
 * Each navigation control and the panel host are stored in one protected field that is exposed
 * twice: a settable property the designer shows under the Wizard category, and a read-only hidden
 * property that satisfies IWizardDialog. What is picked in the property grid is thus what
 * WizardController reads. Every field stays null until assigned, and nothing here checks for that.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// DesignableWizardDialog: a form whose navigation buttons and panel area are chosen in the
	/// designer, so WizardController can drive it through IWizardDialog.
	/// </summary>
	public class DesignableWizardDialog : Form, IWizardDialog
	{
		/// <summary>
		/// Protected so a derived form can also assign the controls directly in its own setup code.
		/// </summary>
		protected Control navigatePrevious;
		protected Control navigateNext;
		protected Control navigateCancel;
		protected Control navigateFinish;
		protected Control uiRoot;

		public DesignableWizardDialog()
		{
		}

		[Browsable(true)]
		[Category("Wizard"), Description("Sets the control that moves to the previous panel")]
		public Control NavigatePreviousControl
		{
			get { return this.navigatePrevious; }
			set { this.navigatePrevious = value; }
		}

		[Browsable(true)]
		[Category("Wizard"), Description("Sets the control that moves to the next panel")]
		public Control NavigateNextControl
		{
			get { return this.navigateNext; }
			set { this.navigateNext = value; }
		}

		[Browsable(true)]
		[Category("Wizard"), Description("Sets the control that cancels the wizard")]
		public Control NavigateCancelControl
		{
			get { return this.navigateCancel; }
			set { this.navigateCancel = value; }
		}

		[Browsable(true)]
		[Category("Wizard"), Description("Sets the control that finishes the wizard")]
		public Control NavigateFinishControl
		{
			get { return this.navigateFinish; }
			set { this.navigateFinish = value; }
		}

		[Browsable(true)]
		[Category("Wizard"), Description("Sets the control where all panels will be displayed")]
		public Control UIRootControl
		{
			get { return this.uiRoot; }
			set { this.uiRoot = value; }
		}

		/// <summary>
		/// Hidden from the property grid so each control appears there only once, through its
		/// settable twin.
		/// </summary>
		[Browsable(false)]
		public Control NavigatePrevious
		{
			get { return this.navigatePrevious; }
		}

		[Browsable(false)]
		public Control NavigateNext
		{
			get { return this.navigateNext; }
		}

		[Browsable(false)]
		public Control NavigateCancel
		{
			get { return this.navigateCancel; }
		}

		[Browsable(false)]
		public Control NavigateFinish
		{
			get { return this.navigateFinish; }
		}

		[Browsable(false)]
		public Control UIRoot
		{
			get { return this.uiRoot; }
		}

		/// <summary>
		/// Shows or hides the dialog; the wizard has no main form, so this is what puts it on
		/// screen.
		/// </summary>
		[Browsable(false)]
		public bool Display
		{
			get { return this.Visible; }
			// Setting false hides the form without closing or disposing it, so it can be shown
			// again.
			set { this.Visible = value; }
		}
	}
}
