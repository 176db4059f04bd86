/*
 * Runs a multi-page setup wizard on top of a WinForms ApplicationContext. A host form is attached
 * with SetDialog, panels are added in order with AddPanel, and StartWizard shows the first one.
 * Button clicks then move an index through the panel list, by default or by the panel names kept
 * in a name map. Panel 0 is treated as the welcome WizardPanel and panel 1 as the OptionPanel that
 * holds the product lists and the install or remove choice. Cancelling, closing or finishing
 * clears the host and ends the message loop.
 */
using System;
using System.Collections;
using System.Management;
using System.Windows.Forms;
using Talrelor.DeploymentManager.Properties;

namespace Talrelor.DeploymentManager
{
	public class WizardController : ApplicationContext
	{
		public WizardController()
		{
			// The parsed command-line values are stored in the parameters field.
			parameters = new DMCommandLineParameters();
			CommandLineParser.ParseCommandLine(Environment.GetCommandLineArgs(), ref parameters);
		}

		public void SetDialog(Form dialog)
		{
			// The dialog must implement IWizardDialog, and Previous, Next, Finish and UIRoot must
			// be non-null, or the method throws before any handler is attached.
			IWizardDialog newDialog = dialog as IWizardDialog;

			if (newDialog != null)
			{
				if (newDialog.NavigatePrevious == null)
					throw new Exception("Wizard dialogs must have a Previous Button");

				if (newDialog.NavigateNext == null)
					throw new Exception("Wizard dialogs must have a Next Button");

				if (newDialog.NavigateFinish == null)
					throw new Exception("Wizard dialogs must have a Finish Button");

				if (newDialog.UIRoot == null)
					throw new Exception("Wizard dialogs must have a non null UI Root");
			}
			else
			{
				throw new Exception("Wizard dialogs must support IWizardDialog");
			}

			wizardDialog = newDialog;

			// Handlers run in the order they are subscribed, so Wizard_ResetActions reads
			// wizardIndex before Wizard_NavigatePrevious changes it.
			wizardDialog.NavigatePrevious.Click += Wizard_ResetActions;
			wizardDialog.NavigatePrevious.Click += Wizard_NavigatePrevious;
			
			wizardDialog.NavigateNext.Click += Wizard_NavigateNext;
			wizardDialog.NavigateCancel.Click += Wizard_NavigateCancel;
			wizardDialog.NavigateFinish.Click += Wizard_NavigateFinish;

			((Form) wizardDialog).Closing += Wizard_Closing;
		}

		/// <summary>
		/// Panels keep the order in which they are added, and the getters below rely on it: index 0
		/// must be a WizardPanel and index 1 an OptionPanel.
		/// </summary>
		public void AddPanel(Control pnl)
		{
			IWizardPanel panel = pnl as IWizardPanel;
			IWizardNavigation navPanel = pnl as IWizardNavigation;

			if (panel == null)
				throw new Exception("Wizard panels must support IWizardPanel");

			if (navPanel != null)
			{
				// A repeated navigation name throws, so each name in nameMap maps to exactly one
				// panel.
				if (nameMap.ContainsKey(navPanel.NavigateName))
					throw new Exception("Wizard Navigation Panels can't share names");

				nameMap[navPanel.NavigateName] = panel;
			}

			wizardPanels.Add(panel);
			panel.WizardControllerRef = this;

			// if panel has go to install link set up event handlers for click
			if(panel.ShowLinkInstall)
			{
				WizardPanel welcomePanel = pnl as WizardPanel;
				// The link handler is subscribed before Wizard_NavigateNext, so it sets the action
				// flags on the next panel before Next moves there and initializes it.
				welcomePanel.NavigateLinkLabelInstall.Click += Wizard_NavigateLinkLabelInstall;
				welcomePanel.NavigateLinkLabelInstall.Click += Wizard_NavigateNext;
				welcomePanel.NavigateLinkLabelRemove.Click += Wizard_NavigateLinkLabelRemove;
				welcomePanel.NavigateLinkLabelRemove.Click += Wizard_NavigateNext;
			}
		}

		/// <summary>
		/// Choosing Yes shuts the wizard down and clears LaunchAutoLoader on panel 0. Choosing No
		/// sets e.Cancel, so the form stays open.
		/// </summary>
		public void Wizard_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			DialogResult result = MessageBox.Show(Resources.ExitSetupMessage,
				 Resources.AppName,
				 MessageBoxButtons.YesNo);

			switch (result)
			{
				case DialogResult.Yes:
					wizardDialog.UIRoot.Controls.Clear();
					wizardDialog.Display = false;
					complete = true;
					((WizardPanel)wizardPanels[0]).LaunchAutoLoader = false;
					ExitThread();
					break;

				case DialogResult.No:
					e.Cancel = true;
					break;
			}
		}

		/// <summary>
		/// Does the same shutdown as Wizard_Closing, but a No answer simply returns, because a
		/// button click has no close to cancel.
		/// </summary>
		public void Wizard_NavigateCancel(object sender, EventArgs e)
		{
			DialogResult result = MessageBox.Show(Resources.ExitSetupMessage,
			                    Resources.AppName,
			                    MessageBoxButtons.YesNo);

			switch (result)
			{
				case DialogResult.Yes:
					wizardDialog.UIRoot.Controls.Clear();
					wizardDialog.Display = false;
					complete = true;
					((WizardPanel)wizardPanels[0]).LaunchAutoLoader = false;
					ExitThread();
					break;

			case DialogResult.No:
				break;
			}
		}

		/// <summary>
		/// Unlike the cancel paths, this leaves panel 0's LaunchAutoLoader as it is.
		/// </summary>
		public void Wizard_NavigateFinish(object sender, EventArgs e)
		{
			wizardDialog.UIRoot.Controls.Clear();
			wizardDialog.Display = false;
			complete = true;
			ExitThread();
		}
		
		public void Wizard_NavigateNext(object sender, EventArgs e)
		{
			IWizardNavigation nav = wizardPanels[wizardIndex] as IWizardNavigation;

			// With named navigation, an unknown target sets the index to Count. The check below
			// then finishes the wizard.
			if (nav != null	&& nav.SupportNamedNavigation)
			{
				if (nameMap.ContainsKey(nav.NavigateNextTarget))
				{
					wizardIndex = wizardPanels.IndexOf(nameMap[nav.NavigateNextTarget]);
				}
				else
				{
					wizardIndex = wizardPanels.Count;
				}
			}
			else
			{
				// Move on from the option panel only after the user confirms
				if (wizardIndex == 1)
				{
					// Make sure empower isn't running before proceeding to confirmation panel.
					CheckForEmpowerRunning();

					String message = "";
					String title = "";
					String names;
					if (IsInstallAction()) {
						names = SelectedNames(GetSelectedInstallableProductList(), GetSelectedUpgradableProductList());
						int numProducts = GetNumberOfSelectedInstallableProducts() + GetNumberOfSelectedUpgradableProducts();
						// Installable and upgradable selections are counted together. For example,
						// 1 installable plus 1 upgradable gives 2, so the plural message is used.
						if (numProducts > 1) {
							message = Resources.ConfirmInstallationMultiple;
						} else {
							message = Resources.ConfirmInstallationSingle;
						}
						title = Resources.ConfirmInstallationTitle;
					}
					else {
						names = SelectedNames(GetSelectedRemovableProductList());
						if (GetNumberOfSelectedRemovableProducts() > 1)
							message = Resources.ConfirmUninstallationMultiple;
						else
							message = Resources.ConfirmUninstallationSingle;
						title = Resources.ConfirmRemovalTitle;
					}

					// The newline-joined product names are passed as the single format argument of
					// the chosen message.
					DialogResult result = MessageBox.Show(String.Format(message, names),
								title,
								MessageBoxButtons.YesNo);
					switch (result)
					{
						case DialogResult.Yes:
							wizardIndex += 1;
							break;

						case DialogResult.No:
							break;
					}
					
				}
				// Otherwise, perform default continuation then progress page
				else
				{
					wizardIndex += 1;
				}

			}
			// No unvisited panels, bail out now
			if (wizardIndex == wizardPanels.Count)
			{
				Wizard_NavigateFinish(sender, e);
				return;
			}

			Control wizardPanel = wizardPanels[wizardIndex] as Control;

			if (wizardPanel != null)
			{
				InitPanel(wizardPanel);
			}
		}

		// use to move linklabel to Install panel from main
		private void Wizard_NavigateLinkLabelInstall(object sender, EventArgs e)
		{
			IWizardNavigation nav = wizardPanels[wizardIndex] as IWizardNavigation;
			int nextIndex = wizardIndex;

			if (nav != null && nav.SupportNamedNavigation)
			{
				if (nameMap.ContainsKey(nav.NavigateNextTarget))
				{
					nextIndex = wizardPanels.IndexOf(nameMap[nav.NavigateNextTarget]);
				}
				else
				{
					nextIndex = wizardPanels.Count;
				}
			}
			else
			{
				// Move to panel install
				nextIndex += 1;
			}

			// No unvisited panels, bail out now
			if (nextIndex == wizardPanels.Count)
			{
				Wizard_NavigateFinish(sender, e);
				return;
			}

			Control wizardPanel = wizardPanels[nextIndex] as Control;

			((IWizardPanel)wizardPanel).InstallAction = true; // go to install page
			((IWizardPanel)wizardPanel).RemoveAction = false;
		}

		// use to move linklabel to Uninstall panel from main
		private void Wizard_NavigateLinkLabelRemove(object sender, EventArgs e)
		{
			IWizardNavigation nav = wizardPanels[wizardIndex] as IWizardNavigation;
			int nextIndex = wizardIndex;

			if (nav != null && nav.SupportNamedNavigation)
			{
				if (nameMap.ContainsKey(nav.NavigateNextTarget))
				{
					nextIndex = wizardPanels.IndexOf(nameMap[nav.NavigateNextTarget]);
				}
				else
				{
					nextIndex = wizardPanels.Count;
				}
			}
			else
			{
				// Move to panel uninstall
				nextIndex += 1;
			}

			// No unvisited panels, bail out now
			if (nextIndex == wizardPanels.Count)
			{
				Wizard_NavigateFinish(sender, e);
				return;
			}

			Control wizardPanel = wizardPanels[nextIndex] as Control;

			((IWizardPanel)wizardPanel).InstallAction = false;
			((IWizardPanel)wizardPanel).RemoveAction = true; // go to remove page
		}

		// use to keep install / remove click back to false
		private void Wizard_ResetActions(object sender, EventArgs e)
		{
			IWizardNavigation nav = wizardPanels[wizardIndex] as IWizardNavigation;
			int nextIndex = wizardIndex;

			if (nav != null && nav.SupportNamedNavigation)
			{
				if (nameMap.ContainsKey(nav.NavigateNextTarget))
				{
					nextIndex = wizardPanels.IndexOf(nameMap[nav.NavigateNextTarget]);
				}
				else
				{
					nextIndex = wizardPanels.Count;
				}
			}

			// An unknown next target leaves no panel to reset; Previous still goes back.
			if (nextIndex == wizardPanels.Count)
			{
				return;
			}

			Control wizardPanel = wizardPanels[nextIndex] as Control;

			((IWizardPanel)wizardPanel).InstallAction = false;
			((IWizardPanel)wizardPanel).RemoveAction = false;
		}
		
		/// <summary>
		/// With named navigation, an unknown previous target leaves the current panel in place and
		/// does not re-initialize it. Without named navigation, index 0 has nothing before it.
		/// </summary>
		public void Wizard_NavigatePrevious(object sender, EventArgs e)
		{
			IWizardNavigation nav = wizardPanels[wizardIndex] as IWizardNavigation;

			if (nav != null && nav.SupportNamedNavigation)
			{
				if (nameMap.ContainsKey(nav.NavigatePreviousTarget))
				{
					wizardIndex = wizardPanels.IndexOf(nameMap[nav.NavigatePreviousTarget]);
				}
				else
				{
					return;
				}
			}
			else if (wizardIndex > 0)
			{
				wizardIndex -= 1;
			}
			else
			{
				return;
			}

			Control wizardPanel = wizardPanels[wizardIndex] as Control;

			if (wizardPanel != null)
			{
				InitPanel(wizardPanel);
			}
		}

		/// <summary>
		/// Clears the host and sets complete before Environment.Exit, which ends the process rather
		/// than only this message loop.
		/// </summary>
		public void CheckForEmpowerRunning()
		{
			if (Utilities.IsEmpowerRunning())
			{
				MessageBox.Show(Resources.EmpowerIsRunning,
						Resources.TalrelorICS,
						MessageBoxButtons.OK);

				wizardDialog.UIRoot.Controls.Clear();
				wizardDialog.Display = false;
				complete = true;

				Environment.Exit(0);
			}
		}

		/// <summary>
		/// SetDialog must be called first, because wizardDialog is used here. Once complete is
		/// true, the wizard can be started again from panel 0.
		/// </summary>
		public void StartWizard()
		{
			if (wizardPanels.Count == 0)
				throw new Exception("Must add panels to the wizard");

			if (wizardIndex != -1 && !complete)
				throw new Exception("Wizard has already been started");

			complete = false;
			wizardIndex = 0;

			Control wizardPanel = wizardPanels[wizardIndex] as Control;

			if (wizardPanel != null)
			{
				InitPanel(wizardPanel);
			}

			wizardDialog.Display = true;
		}

		/// <summary>
		/// Only the Enabled state of the buttons is reset per panel. Visibility changes made by
		/// HideCancelButton or EnableFinishButton carry over to later panels.
		/// </summary>
		private void InitPanel(Control wizardPanel)
		{
			wizardPanel.Dock = DockStyle.Fill;
			wizardDialog.NavigatePrevious.Enabled = ((IWizardPanel)wizardPanel).ShowNavigatePrevious;
			wizardDialog.NavigateNext.Enabled = ((IWizardPanel)wizardPanel).ShowNavigateNext;
			wizardDialog.NavigateCancel.Enabled = ((IWizardPanel)wizardPanel).ShowNavigateCancel;
			wizardDialog.NavigateFinish.Enabled = ((IWizardPanel)wizardPanel).ShowNavigateFinish;
			wizardDialog.UIRoot.Controls.Clear();
			// The host form's title comes from the panel's Name, so it changes with each panel
			// shown.
			wizardDialog.UIRoot.Parent.Text = wizardPanel.Name;
			((IWizardPanel)wizardPanel).InitComponent();
			wizardDialog.UIRoot.Controls.Add(wizardPanel);
		}

		public void HideCancelButton()
		{
			wizardDialog.NavigateCancel.Visible = false;
		}

		public void EnableFinishButton()
		{
			wizardDialog.NavigateNext.Visible = false;
			wizardDialog.NavigateFinish.Enabled = true;
			wizardDialog.NavigateFinish.Visible = true;
		}

		public void EnableNavigateNext(bool enabled)
		{
			wizardDialog.NavigateNext.Enabled = enabled;
		}

		/// <summary>
		/// Each list getter swallows any exception, such as a missing or mistyped panel, and
		/// returns null instead.
		/// </summary>
		public ArrayList GetInstallableProductList()
		{
			ArrayList installableProductList = null;
			try
			{
				WizardPanel panel = (WizardPanel)wizardPanels[0];
				installableProductList = panel.InstallableProductList;
			}
			catch(Exception)
			{
			}
			return installableProductList;
		}

		public ArrayList GetSelectedInstallableProductList()
		{
			ArrayList installableList = null;
			try
			{
				OptionPanel panel = (OptionPanel)wizardPanels[1];
				installableList = panel.InstallableList;
			}
			catch (Exception)
			{
			}
			return installableList;
		}

		public ArrayList GetRemovableProductList()
		{
			ArrayList removableList = null;

			try
			{
				WizardPanel panel = (WizardPanel)wizardPanels[0];
				removableList = panel.RemovableProductList;
			}
			catch (Exception)
			{
			}
			return removableList;
		}

		public ArrayList GetSelectedRemovableProductList()
		{
			ArrayList removableList = null;
			try
			{
				OptionPanel panel = (OptionPanel)wizardPanels[1];
				removableList = panel.RemovableList;
			}
			catch (Exception)
			{
			}
			return removableList;
		}

		public ArrayList GetUpgradableProductList()
		{
			ArrayList upgradableList = null;

			try
			{
				WizardPanel panel = (WizardPanel)wizardPanels[0];
				upgradableList = panel.UpgradableProductList;
			}
			catch(Exception)
			{
			}
			return upgradableList;
		}

		public ArrayList GetSelectedUpgradableProductList()
		{
			ArrayList upgradableList = null;
			try
			{
				OptionPanel panel = (OptionPanel)wizardPanels[1];
				upgradableList = panel.UpgradableList;
			}
			catch (Exception)
			{
			}
			return upgradableList;
		}

		public bool IsInstallAction()
		{
			// These flags are set on panel 1 by the link handlers and cleared by
			// Wizard_ResetActions.
			return ((IWizardPanel)wizardPanels[1]).InstallAction;
		}

		public bool IsRemoveAction()
		{
			return ((IWizardPanel)wizardPanels[1]).RemoveAction;
		}

		/// <summary>
		/// The count methods iterate the getter's result directly, so panel 1 must be an
		/// OptionPanel for the list to be non-null.
		/// </summary>
		public int GetNumberOfSelectedInstallableProducts()
		{
			int count = 0;
			// installable
            ArrayList installableList = GetSelectedInstallableProductList();
			foreach (Product prod in installableList)
			{
				if (prod.Selected)
					count++;
			}
			return count;
		}

		public int GetNumberOfSelectedUpgradableProducts()
		{
			int count = 0;
			// upgradable
			ArrayList upgradableList = GetSelectedUpgradableProductList();
			foreach (Product prod in upgradableList)
			{
				if (prod.Selected)
					count++;
			}
			return count;
		}

		public int GetNumberOfSelectedRemovableProducts()
		{
			int count = 0;
			// removable
			ArrayList removableList = GetSelectedRemovableProductList();
			foreach (Product prod in removableList)
			{
				if (prod.Selected)
					count++;
			}
			return count;
		}

		/// <summary>
		/// The display names of the selected products, one a line, for the confirmation message.
		/// </summary>
		private static String SelectedNames(params ArrayList[] lists)
		{
			String names = "";
			foreach (ArrayList list in lists)
			{
				foreach (Product prod in list)
				{
					if (prod.Selected)
						names += (names.Length > 0 ? Environment.NewLine : "") + prod.ProductDisplayName;
				}
			}
			return names;
		}

		public bool LaunchAutoLoader()
		{
			// Panel 0 must be a WizardPanel. Cancelling or closing through Yes sets this value to
			// false.
			return ((WizardPanel)wizardPanels[0]).LaunchAutoLoader;
		}

		/// <summary>
		/// Set true by every shutdown path, and checked by StartWizard to allow a restart.
		/// </summary>
		private bool complete;
		private IWizardDialog wizardDialog;
		private DMCommandLineParameters parameters;

		private int wizardIndex = -1;
		private ArrayList wizardPanels = new ArrayList();
		/// <summary>
		/// Maps each navigation panel's NavigateName to the panel, so named targets can be resolved
		/// to indexes with IndexOf.
		/// </summary>
		private Hashtable nameMap = new Hashtable();
	}
}
