using System;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// A page of the wizard: which buttons it allows, and the action chosen on the start page.
	/// </summary>
	public interface IWizardPanel
	{
		WizardController WizardControllerRef { get; set; }
		bool ShowLinkInstall { get; }
		bool ShowNavigatePrevious { get; }
		bool ShowNavigateNext { get; }
		bool ShowNavigateCancel { get; }
		bool ShowNavigateFinish { get; }
		bool InstallAction { get; set; }
		bool RemoveAction { get; set; }
		void InitComponent();
	}
}
