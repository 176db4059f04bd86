using System.ComponentModel;
using System.Linq;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Carries out the command line's operation with no UI: the data is built as the wizard
    /// builds it, the products the operation names are selected, and the work runs through the
    /// same ReadyToInstallPage worker methods as the wizard, on this thread (their silent branches
    /// show nothing and SilentLogExit logs an operation with nothing to do).
    /// </summary>
    public class SilentHandler
    {
        public SilentHandler()
        {
        }

        /// <summary>
        /// Whether the work asked for a restart.
        /// </summary>
        public bool RebootRequired { get; private set; }

        public void ExecuteSelection(DMCommandLineParameters parameters)
        {
            WizardData wizardData = new WizardData(parameters);

            // InstallAll installs what is not installed, UpgradeAll upgrades what is, both do
            // both; Remove removes every installed product. Firmware follows its ICS, as ticking
            // the ICS on the selection page does.
            bool install = parameters.Operation == ACTION.InstallAll || parameters.Operation == ACTION.InstallAndUpgradeAll;
            bool upgrade = parameters.Operation == ACTION.UpgradeAll || parameters.Operation == ACTION.InstallAndUpgradeAll;

            foreach (Product product in wizardData.ICSInstallableList.Values)
            {
                product.Selected = install;
            }

            foreach (Product product in wizardData.ICSUpgradableList.Values)
            {
                product.Selected = upgrade;
            }

            var selected = wizardData.ICSInstallableList.Values.Concat(wizardData.ICSUpgradableList.Values).Cast<Product>().Where(p => p.Selected);

            foreach (Product firmware in wizardData.FirmwareList.Values)
            {
                firmware.Selected = selected.Any(p => p.ProductDisplayName == firmware.ProductDisplayName);
            }

            ReadyToInstallPage page = new ReadyToInstallPage(wizardData);

            if (parameters.Operation == ACTION.Remove)
            {
                wizardData.Operation = ACTION.Remove;

                foreach (Product product in wizardData.ICSRemovableList.Values)
                {
                    product.Selected = true;
                }

                page.worker_DoRemoveWork(this, new DoWorkEventArgs(wizardData));
            }
            else
            {
                wizardData.Operation = ACTION.Install;
                page.worker_DoInstallWork(this, new DoWorkEventArgs(wizardData));
            }

            this.RebootRequired = wizardData.Restart;
        }
    }
}
