using System;
using System.Windows.Forms;

using Talrelor.DeploymentManager.Properties;

namespace Talrelor.DeploymentManager
{
	internal static class DeploymentManager
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			string empowerFolder = string.Empty;

			if (Utilities.IsEmpower(ref empowerFolder))
			{
				InitializeResources.SetCulture();
			}

            DMCommandLineParameters CommandLine = new DMCommandLineParameters();
            // Arguments are parsed before the admin check, but the result is only passed to the
            // wizard indirectly.
            CommandLineParser.ParseCommandLine(args, ref CommandLine);

            //
            // Verify if the current user has admin privilege
            //
            if (!Utilities.IsAnAdministrator())
            {
                // Returns before the flag file and log are created, so nothing is left behind in
                // TEMP.
                MessageBox.Show(Resources.AdminPrivilege, Resources.TalrelorICS, MessageBoxButtons.OK);
                return;
            }

			// Create a file is DM is running.  DM will delete the file when finished
			FileUtil.CreateFlagFile();
			FileUtil.OpenLogFile();


			// Setup the WizardDialog and the Main Page (not really a wizardpage)
			WizardController DMController = new WizardController();
			DMController.SetDialog(new WizardDialogWithNavigation("Main"));

			string title = null;

			// Add the Welcome Page
			title = Resources.AppName + " - " + Resources.PanelWelcomeTitle;
			DMController.AddPanel(new WizardPanel(title, false, true, false, true));

			// Add the Options Page
			title = Resources.AppName + " - " + Resources.PanelOptionTitle;
			DMController.AddPanel(new OptionPanel(title, true, true, false, true));

			// Add the Summary Page
			title = Resources.AppName + " - " + Resources.PanelSummaryTitle;
			DMController.AddPanel(new SummaryPanel(title, false, false, false ,false));

			// Launch the wizard
			DMController.StartWizard();
			// This blocks until the wizard closes, so services restart only after every panel has
			// finished.
			Application.Run(DMController);

			//
			// Wizard is done, start the Empower Service
			//
			Utilities.StartEmpowerServices();

			// The loader runs only when the wizard asks for it and the action was an install.
			if (DMController.LaunchAutoLoader())
			{
                if (DMController.IsInstallAction())
                {
                    Utilities.RunAutoLoader();
                }
			}

			// Delete the flag file.
			FileUtil.DeleteFlagFile();
			// The log is closed last, after the flag file is removed.
			FileUtil.CloseLogFile();
		}
	}
}
