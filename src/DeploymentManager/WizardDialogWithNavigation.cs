/*
 * Builds a wizard form with a content panel above a bottom bar of Previous, Next, Finish and
 * Cancel buttons, and hands those buttons and the content panel to the base class through its
 * Navigate* and UIRootControl properties. The constructor runs the designer layout first, then the
 * second InitializeComponent overload, then adds a separator and an "About DM" item to the
 * window's system menu. WndProc watches for that item's id and opens an about box.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// WizardDialogWithNavigation: All our installation instructions will be in this dialog box.
	/// We can display data in this from all wizard panels.
	/// </summary>
	///
	public class WizardDialogWithNavigation : DesignableWizardDialog
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel bottomPanelAbove;
		private System.Windows.Forms.Panel bottomPanel;
		private LineFrame lineFrame;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button previousButton;
		private System.Windows.Forms.Button nextButton;
		private System.Windows.Forms.Button finishButton;
		private System.Windows.Forms.Panel mainPanel;
		private string title;

		//importing all the necessary windows API class 
		//for getSystemMenu, sendMessage
		//I am setting an item in the windows title bar!!!!
		[DllImport("user32.dll", EntryPoint="SendMessage")]
		public static extern uint SendMessage(IntPtr hwnd, uint msg, 
			IntPtr wpar, IntPtr lpar);

		[DllImport("user32.dll", EntryPoint="GetSystemMenu")]
		private static extern int GetSystemMenu(int hwnd, int bRevert);

		[DllImport("user32.dll", EntryPoint="AppendMenu")]		
		private static extern int AppendMenu(int hMenu, int uFlags, 
			int uIDNewItem,string lpNewItem);

		public WizardDialogWithNavigation(string title)
		{
			this.title = title;
			this.StartPosition = FormStartPosition.CenterScreen;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
      
			InitializeComponent(true);
			// SetupSystemMenu reads this.Handle, which creates the window handle if none exists
			// yet, so it runs last, after the controls are in place.
			SetupSystemMenu();
		}


		private void InitializeComponent(bool init)
		{
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.uiRoot, 
																			 this.bottomPanelAbove, 
																			 this.bottomPanel});
			this.Display = false;
			//proper autoscaling of fonts
			this.PerformAutoScale();


		}

		/// <summary>
		/// SetupSystemMenu: sets system menu in windows title bar
		/// </summary>
		private void SetupSystemMenu()
		{
			// Passing 0 as bRevert returns the window's current system menu so items can be
			// appended, rather than resetting it to the default menu.
			int hmenu = GetSystemMenu(this.Handle.ToInt32(), 0);
			AppendMenu(hmenu, 0xA00, 0, null); // separate
			// 629 is the command id of the new item; WndProc compares WParam against this same
			// value, so the two must change together.
			AppendMenu(hmenu, 0, 629, "About DM");
		}

		/// <summary>
		/// Shows the about box when its system menu item is chosen.
		/// </summary>
		protected override void WndProc(ref System.Windows.Forms.Message m) 
		{
			// The base handles every message first, so default system-menu commands keep working;
			// only the custom id also opens the about box.
			base.WndProc (ref m);
			if( m.Msg == 0x0112) 
			{	
				if(m.WParam.ToInt32()==629)
				{
					// A new modeless about box is created on each selection of the item.
					AboutBox aboutBox = new AboutBox();
					aboutBox.Show();
				}
			}			

		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardDialogWithNavigation));
			this.bottomPanelAbove = new System.Windows.Forms.Panel();
			this.mainPanel = new System.Windows.Forms.Panel();
			this.bottomPanel = new System.Windows.Forms.Panel();
			this.lineFrame = new Talrelor.DeploymentManager.LineFrame();
			this.previousButton = new System.Windows.Forms.Button();
			this.nextButton = new System.Windows.Forms.Button();
			this.finishButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.bottomPanelAbove.SuspendLayout();
			this.bottomPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// bottomPanelAbove
			// 
			this.bottomPanelAbove.Controls.Add(this.mainPanel);
			resources.ApplyResources(this.bottomPanelAbove, "bottomPanelAbove");
			this.bottomPanelAbove.Name = "bottomPanelAbove";
			// 
			// mainPanel
			// 
			resources.ApplyResources(this.mainPanel, "mainPanel");
			this.mainPanel.Name = "mainPanel";
			// 
			// bottomPanel
			// 
			this.bottomPanel.Controls.Add(this.lineFrame);
			this.bottomPanel.Controls.Add(this.previousButton);
			this.bottomPanel.Controls.Add(this.nextButton);
			this.bottomPanel.Controls.Add(this.finishButton);
			this.bottomPanel.Controls.Add(this.cancelButton);
			resources.ApplyResources(this.bottomPanel, "bottomPanel");
			this.bottomPanel.Name = "bottomPanel";
			// 
			// lineFrame
			// 
			resources.ApplyResources(this.lineFrame, "lineFrame");
			this.lineFrame.Name = "lineFrame";
			this.lineFrame.TabStop = false;
			// 
			// previousButton
			// 
			resources.ApplyResources(this.previousButton, "previousButton");
			this.previousButton.Name = "previousButton";
			this.previousButton.UseVisualStyleBackColor = true;
			// 
			// nextButton
			// 
			resources.ApplyResources(this.nextButton, "nextButton");
			this.nextButton.Name = "nextButton";
			this.nextButton.UseVisualStyleBackColor = true;
			// 
			// finishButton
			// 
			resources.ApplyResources(this.finishButton, "finishButton");
			this.finishButton.Name = "finishButton";
			this.finishButton.UseVisualStyleBackColor = true;
			// 
			// cancelButton
			// 
			resources.ApplyResources(this.cancelButton, "cancelButton");
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// WizardDialogWithNavigation
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.bottomPanel);
			this.Controls.Add(this.bottomPanelAbove);
			this.MaximizeBox = false;
			this.Name = "WizardDialogWithNavigation";
			this.NavigateCancelControl = this.cancelButton;
			this.NavigateFinishControl = this.finishButton;
			this.NavigateNextControl = this.nextButton;
			this.NavigatePreviousControl = this.previousButton;
			this.UIRootControl = this.mainPanel;
			this.bottomPanelAbove.ResumeLayout(false);
			this.bottomPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
