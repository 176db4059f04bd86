using System;
using System.Collections;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using Talrelor.Deployment;
using Talrelor.DeploymentManager.Properties;

namespace Talrelor.DeploymentManager {
    /// <summary>
    /// InstallerList will populate DeploymentManager Console UI with 
    /// Lists of Products which can be Installed, Upgraded or Removed. 
    /// </summary>
    internal class InstallerList {
        //ArrayList to store all Products which Deployment Manager UI can install.
        ArrayList installableProductList;

        //ArrayList to store all Products which Deployment Manager can Remove.
        private static ArrayList removableProductList;

        //ArrayList to store all Products, which Deployment Manager can Upgrade.
        ArrayList upgradableList;

        //ProgressBar which is owned by Deployment Manager UI
        ProgressBar status;

        //Used to update Progress Bar when we the it traverse folder in the CD.
        UpdateProgressBarDelegate updateProgressBarDelegate;

        //Values of the RunAutoLoader property found in the packages.
        private bool PROHIBIT = false;
        private bool RUN = false;
        private bool DONT_RUN = false;

        //Should we launch autoloader for ACQUITY system.
        private bool launchAutoLoader = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        public InstallerList() {
            installableProductList = new ArrayList();
            // removableProductList is static, so every new InstallerList replaces the one list
            // shared by all instances and by GetInstalledProducts; a list returned before that
            // keeps its old contents.
            removableProductList = new ArrayList();
            upgradableList = new ArrayList();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="status"></param>
        public InstallerList(ProgressBar status) {
            installableProductList = new ArrayList();
            removableProductList = new ArrayList();
            upgradableList = new ArrayList();

            this.status = status;

            // Only this constructor creates the delegate. With the parameterless one it stays null
            // and the scan skips every progress update.
            updateProgressBarDelegate = new UpdateProgressBarDelegate(UpdateProgressBarProc);
        }

        /// <summary>
        /// Return List of which contains information about the Products which Installer UI
        /// can install. 
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public ArrayList GetInstallableProducts(string directoryPath) {
            //Can be used to simulate Software installation by Product Installation Time consumuming Effect.
            System.Threading.Thread.Sleep(1000);

            // The scan appends to the lists already held by this instance, so a second call adds
            // to earlier results. IsDuplicate only keeps out entries with the same code and
            // version.
            InitializeProductList(directoryPath);

            // A "0" in any package scanned by this instance wins over "1", and the flags are never
            // reset between scans. With "2" or no value the auto-loader stays off. For example,
            // packages with "1" and "0" give false.
            if (PROHIBIT) {
                launchAutoLoader = false;
            }
            else if (RUN) {
                launchAutoLoader = true;
            }
            else {
                launchAutoLoader = false;
            }

            return installableProductList;
        }

        /// <summary>
        /// Returns list of products which Deployment Manager UI can update 
        /// after traversing its directory.   
        /// </summary>
        /// <returns></returns>
        public ArrayList GetUpgradableProductList() {
            return upgradableList;
        }

        /// <summary>
        /// Returns list of products which Deployment Manager UI can update 
        /// after traversing its given directory.   
        /// </summary>
        /// <returns></returns>
        public ArrayList GetUpgradableProductList(string directoryPath) {
            // The same scan also fills installableProductList; only the upgradable part is
            // returned here.
            InitializeProductList(directoryPath);
            return upgradableList;
        }

        /// <summary>
        /// CreateProductList will create list of Products which Deployment Manager
        /// Console UI can Install, Upgrade or Remove both. 
        /// </summary>
        private void InitializeProductList(string directoryPath) {

            try {
                // An exception in listing this folder ends the scan of it and of its subfolders
                // without a message; one from reading a package skips only that package.
                DirectoryInfo currentDirectoryInfo = new DirectoryInfo(directoryPath);
                //If folder is DotNetFX then do not recurse into folder.
                if (String.Compare(currentDirectoryInfo.Name, "DotNetFX", true) != 0) {
                    //Logic to display products after traversing all directories.
                    foreach (string f in Directory.GetFiles(directoryPath, "*.*")) {
                        FileInfo fi = new FileInfo(f);
                        // Only .msi files are considered, compared without case, except the two
                        // packages named here.
                        if (String.Compare(fi.Name, "isscript.msi", true) != 0 &&
                            String.Compare(fi.Name, "ACQUITY Console.msi", true) != 0 &&
                            String.Compare(fi.Extension, ".msi", true) == 0) {
                            //Create the Product Object to Store ProductName, ProductVersion and Setup.
                            Product product = new Product();

                            //Actual set of code which identifies, whethere the Product is not Installed,Installed or Upgradable.

                            //Create a handler object for MSI to read MSI Product Property
                            Database dbHandler = new Database(f, Database.OpenMode.ReadOnly);

                            try {
                                //Read filters for OS and MS Product to check if this product needs to be displayed on current OS.
                                string empowerFolder = string.Empty;

                                //Get Current Language Setting.
                                string mstFile = "1033.mst";
                                // In the Empower case only Japanese, Korean and Simplified Chinese get
                                // their own transform; every other neutral culture uses 1033.mst.
                                if (Utilities.IsEmpower(ref empowerFolder)) {
                                    string lang = InitializeResources.NeutralCulture;

                                    switch (lang.ToUpper()) {
                                        case "JA":
                                            mstFile = "1041.mst";
                                            break;
                                        case "KO":
                                            mstFile = "1042.mst";
                                            break;
                                        case "ZH-CHS":
                                            mstFile = "2052.mst";
                                            break;
                                        default:
                                            mstFile = "1033.mst";
                                            break;
                                        //CASE: Other languages fall back to English.
                                    }
                                }
                                else {
                                    // Otherwise the transform is named after the installed UI
                                    // culture's LCID, for example 1031 gives "1031.mst". The current
                                    // thread's UI culture is also switched to that culture.
                                    Int32 lcid = System.Globalization.CultureInfo.InstalledUICulture.LCID;
                                    string name = System.Globalization.CultureInfo.InstalledUICulture.Name;
                                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(name, true);
                                    mstFile = lcid.ToString() + ".mst";
                                }

                                //Create Mst file path from Current Language ID Setting
                                string mstPath = System.IO.Path.Combine(currentDirectoryInfo.FullName, mstFile);

                                //Get EMS mode (EMS, MAC,MS).
                                string emsMode = dbHandler.GetProperty("WAT_EMS");
                                // binDirectory is only filled by the Utilities checks below; its starting
                                // value is empty.
                                string binDirectory = string.Empty;
                                bool installable = false;

                                //If not EMS or is EMS 
                                if (emsMode == null || emsMode == string.Empty) {
                                    // A package without WAT_EMS is offered in every mode.
                                    installable = true;
                                }
                                else {
                                    // Otherwise each character is a per-mode flag: index 0 for
                                    // Empower, 1 for MassLynx, 2 for neither. For example, "011"
                                    // offers the package only to MassLynx and to plain systems. A
                                    // value shorter than the index that gets read throws, and that
                                    // leaves this package out.
                                    if (Utilities.IsEmpower(ref binDirectory) && emsMode[0] == '1') {
                                        installable = true;
                                    }
                                    if (Utilities.IsMassLynx(ref binDirectory) && emsMode[1] == '1') {
                                        installable = true;
                                    }
                                    if (!Utilities.IsEmpower(ref binDirectory) && !Utilities.IsMassLynx(ref binDirectory) && emsMode[2] == '1') {
                                        installable = true;
                                    }
                                }

                                if (installable) {
                                    //BugFix: The purpose of the default locale mst is to ensure a uniform ProductName value in ARP.  This represents 
                                    //the fallback language name.  Set the ProductDisplayName property and assume that some 
                                    //installer(s) will always be English (yet may not have English alterations defined).  
                                    product.ProductDisplayName = string.Empty;
                                    if (File.Exists(mstPath)) {
                                        product.ProductDisplayName = dbHandler.GetLocalizedProductName(mstPath);
                                    }

                                    //Fallback is the english name.
                                    if (product.ProductDisplayName == string.Empty) {
                                        // An empty localized name, or no transform, falls back to the
                                        // package's own ProductName.
                                        product.ProductDisplayName = dbHandler.GetProperty("ProductName");
                                    }

                                    product.ProductName = dbHandler.GetProperty("ProductName");
                                    product.ProductVersion = dbHandler.GetProperty("ProductVersion");
                                    product.ProductCode = dbHandler.GetProperty("ProductCode");

                                    // RunAutoLoader: "0" prohibits, "1" runs, "2" does not run; any
                                    // other value sets no flag.
                                    string launch = dbHandler.GetProperty("RunAutoLoader");
                                    if (launch == "0") {
                                        PROHIBIT = true;
                                    }
                                    if (launch == "1") {
                                        RUN = true;
                                    }
                                    if (launch == "2") {
                                        DONT_RUN = true;
                                    }

                                    // The last .exe that Directory.GetFiles returns for this folder
                                    // becomes the setup program. "Setup.exe" is used only when the
                                    // folder has no .exe at all.
                                    string setupExe = "Setup.exe";
                                    string[] aFile = Directory.GetFiles(fi.DirectoryName);
                                    foreach (string cFile in aFile) {
                                        FileInfo fiCheckExe = new FileInfo(cFile);
                                        if (String.Compare(fiCheckExe.Extension, ".exe", true) == 0) {
                                            setupExe = fiCheckExe.Name;
                                        }
                                    }

                                    // /s silences the setup program; the quoted /qn after /v is the
                                    // Windows Installer switch for no UI.
                                    string silentInstallArgs = "/s /v\"/qn\"";
                                    // directoryPath is the folder the .msi came from, so the setup
                                    // program is looked up next to the package.
                                    string silentInstaller = directoryPath + "\\" + setupExe;

                                    product.Args = silentInstallArgs;
                                    product.SetupPath = silentInstaller;

                                    // The same ProductCode with a different version is considered
                                    // again; only an exact code and version pair is skipped.
                                    if (false == IsDuplicate(product.ProductCode, product.ProductVersion)) {
                                        // Installed means an Uninstall key named exactly by the
                                        // ProductCode exists under HKLM.
                                        if (true == IsProductInstalled(product.ProductCode)) {
                                            product.ProductInstalledVersion = GetInstalledVersion(product.ProductCode);
                                            // Only a strictly newer package is listed. Equal or older
                                            // ones land in neither list. Both strings must parse as
                                            // System.Version: "2.10" against "2.9" gives a positive
                                            // result, while an empty DisplayVersion throws and leaves
                                            // this package out.
                                            if (CompareVersion(product.ProductVersion, product.ProductInstalledVersion) > 0) {
                                                upgradableList.Add(product);
                                            }
                                        }
                                        else {
                                            product.ProductInstalledVersion = Resources.NotInstalled;
                                            installableProductList.Add(product);
                                        }
                                    }
                                }
                            }
                            catch (Exception) {
                                // A package that cannot be read is left out; the rest of the folder is still scanned.
                            }
                            finally {
                                dbHandler.Dispose();
                            }
                        }
                    }

                    //Update ProgressBar if it is a valid directory.
                    if (updateProgressBarDelegate != null) {
                        // One progress step per scanned folder, not per package.
                        UpdateProgressBar();
                    }

                    //Recursively call this function to traverse down all directories.
                    foreach (string sDir in Directory.GetDirectories(directoryPath)) {
                        InitializeProductList(sDir);
                    }
                }
            }
            #pragma warning disable 56502
            catch (Exception) {
            }
            #pragma warning restore 56502
        }

        /// <summary>
        /// Get the set of products which are already installed on the system.
        /// </summary>
        /// <returns></returns>
        public static ArrayList GetInstalledProducts() {
            string[] subkeys;
            string root = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            string comments = "Comments";

            try {
                // A missing Uninstall key throws inside RegGetSubKeyNames, and the catch below
                // then returns the list unchanged.
                subkeys = RegistryUtil.RegGetSubKeyNames(root);

                if (subkeys != null) {
                    for (int i = 0; i < subkeys.Length; i++) {
                        // Vendor entries are recognized by a Comments value starting with TALRELOR
                        // in any case. RegGetValue never returns null, so ToUpper needs no null
                        // check.
                        string commentValue = RegistryUtil.RegGetValue(root + subkeys[i], comments);
                        if (true == commentValue.ToUpper().StartsWith("TALRELOR")) {
                            string productPath = root + subkeys[i];
                            Product product = new Product();
                            product.ProductDisplayName = RegistryUtil.RegGetValue(productPath, "DisplayName");
                            product.ProductInstalledVersion = RegistryUtil.RegGetValue(productPath, "DisplayVersion");
                            product.UninstallCommand = RegistryUtil.RegGetValue(productPath, "UninstallString");
                            // A key name without a braced code stands for itself.
                            product.ProductCode = ParseProductCode(productPath);

                            //Check to see from UninstallCommand string whether this is running from temp folder
                            //or using msiexec for uninstall.
                            if (product.UninstallCommand != "") {
                                // Quotes are removed first so that the split on ".exe" below finds
                                // the executable. Args becomes the text after ".exe" plus " /s".
                                if (product.UninstallCommand.Contains("runfromtemp")) {
                                    //Case -1 Remove "
                                    product.UninstallCommand = product.UninstallCommand.Replace("\"", "");

                                    //Case -2: Replace from z.exe /runfromtemp /l0x0409 to z.exe /clone_wait
                                    product.UninstallCommand = product.UninstallCommand.Replace("-runfromtemp", "/clone_wait");
                                    product.UninstallCommand = product.UninstallCommand.Replace("-l0x0409", string.Empty);
                                    product.UninstallCommand = product.UninstallCommand.Trim();

                                    string[] trimBetweenUninstallAndArgs = { ".exe", ".EXE" };

                                    string[] tempUninst = product.UninstallCommand.Split(trimBetweenUninstallAndArgs, StringSplitOptions.None);
                                    product.UninstallCommand = tempUninst[0];

                                    string stringArgument = tempUninst[1] + " /s";
                                    product.Args = stringArgument;
                                    //Case -3: Split the uninstall string, since we have to use exe trailing string, as argument
                                    //We Append : .exe <Arguments> and z.Exe<spaces>/silent;
                                }
                                else if (product.UninstallCommand.ToUpper().Contains("MSIEXEC")) {
                                    string[] trimBetweenUninstallAndArgs = { ".exe", ".EXE" };
                                    // The split finds ".exe" or ".EXE". For example,
                                    // "MsiExec.exe /X{code}" gives Args "/X{code} REMOVE=ALL /qn".
                                    // A command without either has no second element, so index 1
                                    // throws and ends the whole enumeration.
                                    string[] tempUninst = product.UninstallCommand.Split(trimBetweenUninstallAndArgs, StringSplitOptions.None);

                                    product.UninstallCommand = tempUninst[0] + ".exe";
                                    string stringArgument = tempUninst[1] + " REMOVE=ALL /qn";
                                    product.Args = stringArgument.Trim();
                                }
                                else {
                                    string[] trimBetweenUninstallAndArgs = { ".exe", ".EXE" };
                                    string[] tempUninst = product.UninstallCommand.Split(trimBetweenUninstallAndArgs, StringSplitOptions.None);
                                    product.UninstallCommand = tempUninst[0] + ".exe";
                                    string stringArgument = tempUninst[1] + " /s";
                                    product.Args = stringArgument.Trim();
                                }
                            }

                            bool isRegistryKeyPresent = false;

                            //Remove Duplicate Registry Entry Matching with the ProductKey.  
                            foreach (Product p in removableProductList) {
                                if (productPath.Contains(p.ProductCode)) {
                                    isRegistryKeyPresent = true;
                                    break;
                                }
                            }

                            if (false == isRegistryKeyPresent) {
                                removableProductList.Add(product);
                            }
                        }
                    }
                }
            }
            catch (System.SystemException e) {
                // Errors are only written to the console; the entries collected so far are still
                // returned.
                System.Console.WriteLine(e.ToString());
            }

            return removableProductList;
        }


        //Generate delegates for Calling UpdateProgressBar
        delegate void UpdateProgressBarDelegate();

        // A call to this method will be marshalled via Windows message to the main GUI thread,
        //   where the actual processing will take place.
        private void UpdateProgressBar() {
            // Invoke blocks the scanning thread until the UI thread has drawn the step.
            if (status.InvokeRequired == true) {
                //Switch threads.
                status.Invoke(updateProgressBarDelegate);
            }
            else {
                UpdateProgressBarProc();
            }
        }

        //Update Percentegae in progress bar.
        //Actual implementation which UpdateProgressBar conditionally invokes.
        void UpdateProgressBarProc() {
            try {
                status.Step = 1;
                status.PerformStep();

                //Reset Progress Bar.
                if (status.Value >= status.Maximum) {
                    status.Value = status.Minimum;
                }

                //Looks good.
                System.Threading.Thread.Sleep(1);
            }
            #pragma warning disable 56502
            catch (Exception) {
            }
            #pragma warning restore 56502
        }

        //Find out if product is already installed.
        private bool IsProductInstalled(string productCode) {
            string root = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            string regKeyInstall = root + productCode;

            // Products registered under a key other than their ProductCode count as not installed.
            return RegistryUtil.RegKeyExist(regKeyInstall);
        }

        //Check installableProductList and upgradableList to see if this item is a duplicate
        //Duplicate is where ProductCode and ProductVersion are same.
        private bool IsDuplicate(string productCode, string version) {
            bool duplicate = false;
            foreach (Product p in installableProductList) {
                // Exact, case-sensitive string comparison; the same GUID in different letter case
                // is not a duplicate.
                if ((p.ProductCode == productCode) &&
                    (p.ProductVersion == version)) {
                    duplicate = true;
                }
            }

            foreach (Product p in upgradableList) {
                if ((p.ProductCode == productCode) &&
                    (p.ProductVersion == version)) {
                    duplicate = true;
                }
            }
            return duplicate;
        }

        //GetInstalledVersion of Particular Product
        private string GetInstalledVersion(string productCode) {
            string root = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            string regKeyInstall = root + productCode;
            // Returns an empty string when the value is absent, and CompareVersion cannot parse
            // that.
            return RegistryUtil.RegGetValue(regKeyInstall, "DisplayVersion");
        }

        //Get ProductCode from RegKeyInstall string.
        private static string ParseProductCode(string regKeyInstall) {
            // For example, "...\Uninstall\{ABC}" gives '{' at start, '}' at end, and len = end -
            // start + 1, which yields "{ABC}". Without braces the key's own name is returned.
            int startindex = regKeyInstall.IndexOf('{');
            int endindex = regKeyInstall.IndexOf('}');
            if (startindex < 0 || endindex < startindex)
                return regKeyInstall.Substring(regKeyInstall.LastIndexOf('\\') + 1);

            int len = (endindex - startindex) + 1;

            return regKeyInstall.Substring(startindex, len);
        }

        private int CompareVersion(string availableVersion, string installedVersion) {
            // Each string needs two to four numeric parts. Parts compare as numbers, so "1.10" is
            // newer than "1.9", unlike an ordinal string comparison.
            Version available = new Version(availableVersion);
            Version installed = new Version(installedVersion);

            return available.CompareTo(installed);
        }

        /// <summary>
        /// Every GetInstallableProducts call recomputes this from the scanned packages, which
        /// overrides any value set here.
        /// </summary>
        public bool LaunchAutoLoader {
            get {
                return launchAutoLoader;
            }
            set {
                launchAutoLoader = value;
            }
        }
    }
}
