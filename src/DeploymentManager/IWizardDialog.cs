using System;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// A dialog that WizardController can drive: its navigation buttons and the control the
	/// panels are shown in.
	/// </summary>
	public interface IWizardDialog
	{
		Control NavigatePrevious { get; }
		Control NavigateNext { get; }
		Control NavigateCancel { get; }
		Control NavigateFinish { get; }
		Control UIRoot { get; }
		bool Display { get; set; }
	}
}
