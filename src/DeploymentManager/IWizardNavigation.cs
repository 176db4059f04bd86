using System;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// A page that names the pages before and after it instead of following the order they were
	/// added in.
	/// </summary>
	public interface IWizardNavigation
	{
		string NavigateName { get; }
		bool SupportNamedNavigation { get; }
		string NavigateNextTarget { get; }
		string NavigatePreviousTarget { get; }
	}
}
