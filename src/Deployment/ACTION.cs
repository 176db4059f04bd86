namespace Talrelor.Deployment
{
    /// <summary>
    /// The operation the wizard or the command line asks for. The first six are set by the wizard
    /// pages; InstallAll, UpgradeAll and InstallAndUpgradeAll come only from a silent command line.
    /// </summary>
    public enum ACTION
    {
        Install,
        Remove,
        Repair,
        Upgrade,
        InstallUpgrade,
        FirmwareDeployment,
        InstallAll,
        UpgradeAll,
        InstallAndUpgradeAll
    }
}
