/*
 * Gathers everything in the constructor: InstallerList scans the directory holding the executing
 * assembly for installable, upgradable, firmware and infrastructure packages, and
 * InstallerList.GetInstalledProducts supplies the installed products. From these it builds two
 * bindable row collections, ProductDataSource for install, upgrade and firmware rows and
 * InstalledProductDataSource for removal rows, plus a description map and a group filter list.
 * Each row is a new ProductInfo copied from a Product, so code that changes a selection must set
 * the Product and the row separately.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Talrelor.Deployment
{
    /// <summary>
    /// What the wizard pages, and the silent run, share: the products found on the medium (the
    /// folder DM.exe runs from, scanned by InstallerList) and in the registry, the user's choices
    /// and the results of the work.
    /// </summary>
    public class WizardData
    {
        public WizardData(DMCommandLineParameters dmParams)
        {
            DmParams = dmParams;

            InstallerList list = new InstallerList();
            // The scan uses the folder of the running assembly, not the working directory, so
            // launching from elsewhere still finds the medium's packages.
            list.Scan(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            ICSInstallableList = list.InstallableList;
            ICSUpgradableList = list.UpgradableList;
            ICSRemovableList = InstallerList.GetInstalledProducts();
            FirmwareList = list.FirmwareList;
            InfrastructureList = list.InfrastructureList;
            Companion = list.Companion;
            AgilentICFInstallPackage = list.AgilentICFInstallPackage;
            AgilentLCDriverInstallPackage = list.AgilentLCDriverInstallPackage;

            ICSDescription = new Dictionary<string, string>();
            ICSGroups = new List<string>();
            ProductDataSource = new ObservableCollection<ProductInfo>();
            InstalledProductDataSource = new ObservableCollection<ProductInfo>();

            foreach (Product product in ICSInstallableList.Values)
            {
                // Install rows show the NotInstalled text as installed version; the group is
                // looked up in the scan's Groups by ProductCode.
                ProductDataSource.Add(NewRow(list.Groups[product.ProductCode], Properties.Resources.Install, product.ProductDisplayName, product, Properties.Resources.NotInstalled));
            }

            foreach (Product product in ICSUpgradableList.Values)
            {
                // Upgrade rows show the version currently installed beside the medium's version.
                ProductDataSource.Add(NewRow(list.Groups[product.ProductCode], Properties.Resources.Upgrade, product.ProductDisplayName, product, product.ProductInstalledVersion));
            }

            // A firmware row carries the display name of its ICS, which is how the selection page
            // ties it to that ICS's row.
            foreach (Product firmware in FirmwareList.Values)
            {
                ProductDataSource.Add(NewRow("ICS Firmware", Properties.Resources.Deploy, firmware.ProductName, firmware, firmware.ProductInstalledVersion));
            }

            foreach (Product product in ICSRemovableList.Values)
            {
                ProductInfo row = NewRow(string.Empty, Properties.Resources.Remove, product.ProductDisplayName, product, product.ProductInstalledVersion);
                // NewRow put the medium's ProductVersion here; a removal row shows the installed
                // version in both columns instead.
                row.Version = product.ProductInstalledVersion;
                InstalledProductDataSource.Add(row);
            }

            // Descriptions and filter groups come from installable and upgradable products only;
            // firmware and installed products add none.
            foreach (Product product in ICSInstallableList.Values)
            {
                AddDescription(product, list.Groups[product.ProductCode]);
            }

            foreach (Product product in ICSUpgradableList.Values)
            {
                AddDescription(product, list.Groups[product.ProductCode]);
            }

            // With groups present, the first filter entry shows all of them.
            if (ICSGroups.Count > 0)
            {
                ICSGroups.Insert(0, Properties.Resources.NoFilter);
            }

            MediaLabel = Properties.Resources.TalrelorInstrumentDrivers;
            ProductName = Properties.Resources.AppName;
            // The root of the system directory, for example C:\ when the system directory is on
            // drive C.
            ApplicationDrive = Path.GetPathRoot(Environment.SystemDirectory);
            // ShowFirmwareList has a private setter and is set only here, so it is always true.
            ShowFirmwareList = true;
        }

        /// <summary>
        /// Every row starts enabled and visible; the ics argument fills the ICS column, which
        /// differs from ProductDisplayName for firmware rows.
        /// </summary>
        private static ProductInfo NewRow(string group, string action, string ics, Product product, string installedVersion)
        {
            ProductInfo row = new ProductInfo();
            row.Group = group;
            row.Action = action;
            row.ICS = ics;
            row.ProductDisplayName = product.ProductDisplayName;
            row.ProductCode = product.ProductCode;
            row.Version = product.ProductVersion;
            row.InstalledVersion = installedVersion;
            row.IsEnabledEx = true;
            row.Visible = true;
            return row;
        }

        private void AddDescription(Product product, string group)
        {
            if (!string.IsNullOrEmpty(product.Description))
            {
                // Keyed by ProductName, so a later product with the same name replaces the earlier
                // description; an upgradable product, processed after the installable ones, wins.
                ICSDescription[product.ProductName] = product.Description;
            }

            // Groups stay unique in first-seen order, and empty group names are skipped.
            if (!string.IsNullOrEmpty(group) && !ICSGroups.Contains(group))
            {
                ICSGroups.Add(group);
            }
        }

        public DMCommandLineParameters DmParams { get; private set; }

        public ACTION Operation { get; set; }

        public FrameworkElement LastSource { get; set; }

        /// <summary>
        /// The install and upgrade lists can be replaced from outside, unlike the other product
        /// lists.
        /// </summary>
        public IDictionary<string, object> ICSInstallableList { get; set; }

        public IDictionary<string, object> ICSUpgradableList { get; set; }

        public IDictionary<string, object> ICSRemovableList { get; private set; }

        public IDictionary<string, object> FirmwareList { get; private set; }

        public IDictionary<Version, object> InfrastructureList { get; private set; }

        public Product Infrastructure { get; set; }

        public Product Companion { get; private set; }

        public Product AgilentICFInstallPackage { get; private set; }

        public Product AgilentLCDriverInstallPackage { get; private set; }

        /// <summary>
        /// Description of each product, keyed by ProductName.
        /// </summary>
        public IDictionary<string, string> ICSDescription { get; private set; }

        public List<string> ICSGroups { get; private set; }

        public ObservableCollection<ProductInfo> ProductDataSource { get; private set; }

        public ObservableCollection<ProductInfo> InstalledProductDataSource { get; private set; }

        /// <summary>
        /// True when the medium offers anything to install, upgrade or deploy; installed products
        /// for removal do not count.
        /// </summary>
        public bool EnableInstallUpgrade
        {
            get { return ICSInstallableList.Count + ICSUpgradableList.Count + FirmwareList.Count > 0; }
        }

        public bool ShowFirmwareList { get; private set; }

        public bool SetupTypeCustom { get; set; }

        public bool RunAutoLoader { get; set; }

        public bool LaunchAutoLoader { get; set; }

        public bool Restart { get; set; }

        public string DefaultMsDetector { get; set; }

        public string MediaLabel { get; set; }

        public string ApplicationDrive { get; set; }

        public string ProductName { get; private set; }

        public string Filter { get; set; }

        public bool IsNextEnabled { get; set; }

        public bool IsBackButtonDisabled { get; private set; }
    }
}
