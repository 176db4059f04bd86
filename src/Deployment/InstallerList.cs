using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Scans the installation medium for packages and compares them with the Uninstall entries,
    /// with the same rules as the older program's InstallerList: the two packages it names are
    /// skipped, a DotNetFX folder's own files are skipped (its
    /// subfolders are still visited), WAT_EMS decides in which mode a package is offered, a
    /// package is installed when HKLM Uninstall\ProductCode exists and upgradable when its version
    /// is strictly newer, and removable products are Uninstall entries whose Comments start with
    /// TALRELOR. As there, any exception ends the scan of that folder and its subfolders.
    ///
    /// Assumptions, where the pages show no more than how the results are used:
    /// - A package whose ProductName contains "Infrastructure" is an ICS infrastructure (keyed by
    ///   its version), one whose ProductName contains "Companion" is the companion setup, and a
    ///   package whose Manufacturer starts with "Agilent" is a driver package (ProductName with
    ///   "ICF": the ICF package, otherwise the LC driver package). None of them is an ICS, so
    ///   they are neither offered nor counted as installed ICS.
    /// - The package properties ICSDescription and ICSGroup give a product's description and
    ///   group, MinInfrastructureVersion the infrastructure it needs; a .pkgdef file beside the
    ///   package is its PackageDef.
    /// - A .sft file is a firmware file; it belongs to the ICS whose package is in the same
    ///   folder, and it is offered when no firmware of the same personality and product is in
    ///   the ICS Firmware folder or its version is newer.
    /// </summary>
    public class InstallerList
    {
        private const string UninstallRoot = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        // Install argument templates take {0} = MSI log file; uninstall templates {0} = ProductCode
        // and {1} = MSI log file (see ReadyToInstallPage).
        private const string SetupArgs = "/v\"/qn /l*v \\\"{0}\\\"\"";
        private const string MsiExecUninstallArgs = "/X{0} REMOVE=ALL /qn /l*v \"{1}\"";

        public InstallerList()
        {
            InstallableList = new Dictionary<string, object>();
            UpgradableList = new Dictionary<string, object>();
            FirmwareList = new Dictionary<string, object>();
            InfrastructureList = new Dictionary<Version, object>();
            Groups = new Dictionary<string, string>();
        }

        public IDictionary<string, object> InstallableList { get; private set; }
        public IDictionary<string, object> UpgradableList { get; private set; }
        public IDictionary<string, object> FirmwareList { get; private set; }
        public IDictionary<Version, object> InfrastructureList { get; private set; }
        public Product Companion { get; private set; }
        public Product AgilentICFInstallPackage { get; private set; }
        public Product AgilentLCDriverInstallPackage { get; private set; }

        /// <summary>
        /// Group name of each offered product, keyed by ProductCode.
        /// </summary>
        public IDictionary<string, string> Groups { get; private set; }

        public void Scan(string directoryPath)
        {
            try
            {
                DirectoryInfo currentDirectoryInfo = new DirectoryInfo(directoryPath);

                if (String.Compare(currentDirectoryInfo.Name, "DotNetFX", true) != 0)
                {
                    string owner = null;
                    string[] files = Directory.GetFiles(directoryPath, "*.*");

                    foreach (string f in files)
                    {
                        FileInfo fi = new FileInfo(f);

                        if (String.Compare(fi.Name, "isscript.msi", true) != 0 &&
                            String.Compare(fi.Name, "ACQUITY Console.msi", true) != 0 &&
                            String.Compare(fi.Extension, ".msi", true) == 0)
                        {
                            Product product = ReadPackage(f, directoryPath);

                            if (product != null && owner == null)
                            {
                                owner = product.ProductDisplayName;
                            }
                        }
                    }

                    foreach (string f in files)
                    {
                        if (String.Compare(Path.GetExtension(f), ".sft", true) == 0)
                        {
                            ReadFirmware(f, owner);
                        }
                    }
                }

                foreach (string sDir in Directory.GetDirectories(directoryPath))
                {
                    Scan(sDir);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the ICS package read from path (null when it is another kind or not offered in
        /// this mode).
        /// </summary>
        private Product ReadPackage(string path, string directoryPath)
        {
            using (Database db = new Database(path, Database.OpenMode.ReadOnly))
            {
                // Each WAT_EMS character is a per-mode flag: index 0 Empower, 1 MassLynx, 2 neither.
                string ems = db.GetProperty("WAT_EMS");

                if (!string.IsNullOrEmpty(ems))
                {
                    bool empower = Utilities.IsEmpower;
                    bool massLynx = Utilities.IsMassLynx();

                    if (!((empower && ems[0] == '1') || (massLynx && ems[1] == '1') || (!empower && !massLynx && ems[2] == '1')))
                    {
                        return null;
                    }
                }

                Product product = new Product();
                product.ProductName = db.GetProperty("ProductName");
                product.ProductVersion = db.GetProperty("ProductVersion");
                product.ProductCode = db.GetProperty("ProductCode");
                product.Manufacturer = db.GetProperty("Manufacturer");
                product.Description = db.GetProperty("ICSDescription");
                product.PackagePath = path;

                int runAutoLoader;
                product.RunAutoLoader = int.TryParse(db.GetProperty("RunAutoLoader"), out runAutoLoader) ? runAutoLoader : -1;

                string minInfrastructure = db.GetProperty("MinInfrastructureVersion");
                product.MinInfrastructureVer = string.IsNullOrEmpty(minInfrastructure) ? null : new Version(minInfrastructure);

                string lcid = LanguageId();
                string mstPath = Path.Combine(directoryPath, lcid + ".mst");
                product.ProductDisplayName = File.Exists(mstPath) ? db.GetLocalizedProductName(mstPath) : string.Empty;

                if (product.ProductDisplayName == string.Empty)
                {
                    product.ProductDisplayName = product.ProductName;
                }

                // The last .exe of the folder is the setup program, Setup.exe when there is none;
                // /L picks the language whose transform named the product.
                string setupExe = "Setup.exe";
                foreach (string exe in Directory.GetFiles(directoryPath))
                {
                    if (String.Compare(Path.GetExtension(exe), ".exe", true) == 0)
                    {
                        setupExe = Path.GetFileName(exe);
                    }
                }

                product.SetupPath = Path.Combine(directoryPath, setupExe);
                product.Args = (File.Exists(mstPath) ? "/s /L" + lcid + " " : "/s ") + SetupArgs;

                string[] packageDefs = Directory.GetFiles(directoryPath, "*.pkgdef");
                product.PackageDef = packageDefs.Length > 0 ? packageDefs[0] : null;

                string installedKey = UninstallRoot + product.ProductCode;
                if (RegistryUtil.RegKeyExist(installedKey))
                {
                    product.ProductInstalledVersion = RegistryUtil.RegGetValue(installedKey, "DisplayVersion");
                }

                if (!string.IsNullOrEmpty(product.Manufacturer) && product.Manufacturer.StartsWith("Agilent", StringComparison.OrdinalIgnoreCase))
                {
                    // Installed with msiexec /i on the package path carried in Args.
                    product.Args = path;
                    product.UninstallCommand = "MsiExec.exe";
                    product.UninstallArgs = MsiExecUninstallArgs;

                    if (product.ProductName.IndexOf("ICF", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        AgilentICFInstallPackage = product;
                    }
                    else
                    {
                        AgilentLCDriverInstallPackage = product;
                    }

                    return null;
                }

                if (IsSupportPackage(product.ProductName))
                {
                    if (product.ProductName.IndexOf("Companion", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Companion = product;
                    }
                    else
                    {
                        product.UninstallCommand = "MsiExec.exe";
                        product.UninstallArgs = MsiExecUninstallArgs;
                        InfrastructureList[new Version(product.ProductVersion)] = product;
                    }

                    return null;
                }

                // A ProductCode already listed is a duplicate; the first package found stays.
                if (InstallableList.ContainsKey(product.ProductCode) || UpgradableList.ContainsKey(product.ProductCode))
                {
                    return null;
                }

                if (product.ProductInstalledVersion != null)
                {
                    // Only a strictly newer package is listed; equal or older ones are in neither list.
                    if (new Version(product.ProductVersion).CompareTo(new Version(product.ProductInstalledVersion)) > 0)
                    {
                        UpgradableList.Add(product.ProductCode, product);
                    }
                }
                else
                {
                    InstallableList.Add(product.ProductCode, product);
                }

                Groups[product.ProductCode] = db.GetProperty("ICSGroup");

                return product;
            }
        }

        private void ReadFirmware(string path, string owner)
        {
            FlashHeader header = new FlashHeader(path);

            Product firmware = new Product();
            firmware.ShortName = Path.GetFileName(path);
            firmware.ProductCode = firmware.ShortName;
            firmware.ProductName = Path.GetFileNameWithoutExtension(path);
            firmware.ProductDisplayName = owner ?? firmware.ProductName;
            firmware.ProductVersion = header.Version;
            firmware.SetupPath = path;

            string firmwareDir = Path.Combine(Utilities.ICSInstalledDir, "Firmware");

            if (Directory.Exists(firmwareDir))
            {
                foreach (string file in Directory.GetFiles(firmwareDir, "*.sft"))
                {
                    FlashHeader installed = new FlashHeader(file);

                    if (installed.PersonalityID == header.PersonalityID && installed.ProductID == header.ProductID)
                    {
                        firmware.ProductInstalledVersion = installed.Version;
                    }
                }
            }

            if (!FirmwareList.ContainsKey(firmware.ProductCode) &&
                (firmware.ProductInstalledVersion == null ||
                 new Version(firmware.ProductVersion).CompareTo(new Version(firmware.ProductInstalledVersion)) > 0))
            {
                FirmwareList.Add(firmware.ProductCode, firmware);
            }
        }

        /// <summary>
        /// The language of the transform that names a package: with Empower by its culture
        /// (Japanese, Korean, Simplified Chinese, else English), otherwise the installed UI
        /// culture.
        /// </summary>
        private static string LanguageId()
        {
            if (Utilities.IsEmpower)
            {
                switch (InitializeResources.NeutralCulture.ToUpper())
                {
                    case "JA":
                        return "1041";
                    case "KO":
                        return "1042";
                    case "ZH-CHS":
                        return "2052";
                    default:
                        return "1033";
                }
            }

            return CultureInfo.InstalledUICulture.LCID.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsSupportPackage(string name)
        {
            return name != null &&
                   (name.IndexOf("Infrastructure", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Companion", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The installed ICS products, keyed by ProductCode: Uninstall entries whose Comments
        /// start with TALRELOR (any case), less the infrastructure and companion. Args is the
        /// removal template ({0} = ProductCode, {1} = MSI log file).
        /// </summary>
        public static IDictionary<string, object> GetInstalledProducts()
        {
            IDictionary<string, object> removable = new Dictionary<string, object>();

            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(UninstallRoot))
                {
                    foreach (string subkey in root.GetSubKeyNames())
                    {
                        string productPath = UninstallRoot + subkey;

                        if (!RegistryUtil.RegGetValue(productPath, "Comments").ToUpper().StartsWith("TALRELOR"))
                        {
                            continue;
                        }

                        Product product = new Product();
                        product.ProductDisplayName = RegistryUtil.RegGetValue(productPath, "DisplayName");
                        product.ProductName = product.ProductDisplayName;
                        product.ProductInstalledVersion = RegistryUtil.RegGetValue(productPath, "DisplayVersion");
                        product.UninstallCommand = RegistryUtil.RegGetValue(productPath, "UninstallString");

                        // The key name must hold a braced code; without one Substring throws and
                        // the remaining keys are not read.
                        int start = subkey.IndexOf('{');
                        product.ProductCode = subkey.Substring(start, subkey.IndexOf('}') - start + 1);

                        if (IsSupportPackage(product.ProductDisplayName) || removable.ContainsKey(product.ProductCode))
                        {
                            continue;
                        }

                        if (product.UninstallCommand != "")
                        {
                            // The command is split after ".exe"; msiexec gets a quiet removal,
                            // any other uninstaller its own arguments plus /s.
                            string command = product.UninstallCommand.Replace("\"", "");
                            int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                            exe = exe < 0 ? command.Length : exe + 4;
                            string args = command.Substring(exe);
                            product.UninstallCommand = command.Substring(0, exe).Trim();

                            if (product.UninstallCommand.ToUpper().Contains("MSIEXEC"))
                            {
                                product.Args = MsiExecUninstallArgs;
                            }
                            else
                            {
                                args = args.Replace("-runfromtemp", "/clone_wait").Replace("-l0x0409", string.Empty);
                                product.Args = (args.Replace("{", "{{").Replace("}", "}}") + " /s").Trim();
                            }
                        }

                        removable.Add(product.ProductCode, product);
                    }
                }
            }
            catch (System.SystemException e)
            {
                System.Console.WriteLine(e.ToString());
            }

            return removable;
        }
    }
}
