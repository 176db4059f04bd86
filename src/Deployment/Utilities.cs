using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Static helpers that run a program and return its exit code, or -1 when launching or waiting
    /// throws.
    /// </summary>
    class ProcessUtil
    {
        public ProcessUtil()
        {

        }

        /// <summary>
        /// Waits for exit with no timeout. UseShellExecute false runs fileName directly, so it must
        /// be an executable rather than a document. A child that itself exits with -1 is
        /// indistinguishable from a launch failure.
        /// </summary>
        public static int CreateProcess(string fileName, string arguments)
        {
            int exitCode = 0;

            try
            {
                System.Diagnostics.Process processCustomAction = new System.Diagnostics.Process();
                processCustomAction.StartInfo.FileName = fileName;
                processCustomAction.StartInfo.Arguments = arguments;
                processCustomAction.StartInfo.UseShellExecute = false;
                // set up output redirection
                processCustomAction.StartInfo.RedirectStandardOutput = true;
                // Redirection requires UseShellExecute to be false.
                processCustomAction.StartInfo.RedirectStandardError = true;
                processCustomAction.Start();
                // The redirected output is read away, so a child that writes more than a pipe
                // holds does not block.
                processCustomAction.BeginOutputReadLine();
                processCustomAction.BeginErrorReadLine();

                processCustomAction.WaitForExit();

                exitCode = processCustomAction.ExitCode;

                processCustomAction.Close();
            }
            catch (Exception)
            {
                exitCode = -1;
            }

            return exitCode;
        }

        /// <summary>
        /// Runs through the shell, so fileName may be any file with an association, not only an
        /// executable.
        /// </summary>
        public static int CreateProcessEx(string fileName, string arguments, bool noWindow)
        {
            int exitCode = 0;

            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;

                // Following added to prevent CD command window from appearing for 64-bit 
                process.StartInfo.UseShellExecute = true;
                // Under shell execution CreateNoWindow is ignored; the Hidden window style is what
                // hides the window.
                process.StartInfo.CreateNoWindow = noWindow;
                if (noWindow == true)
                    process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                process.Start();
                process.WaitForExit();

                exitCode = process.ExitCode;
                process.Close();

            }
            catch (Exception)
            {
                exitCode = -1;
            }
            return exitCode;
        }

        /// <summary>
        /// With wait false, the result is -1 unless the child has already exited.
        /// </summary>
        public static int CreateProcess(string fileName, string arguments, bool wait)
        {
            int exitCode = 0;

            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.UseShellExecute = false;
                
                // set up output redirection
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (wait == true)
                    process.WaitForExit();

                exitCode = process.HasExited ? process.ExitCode : -1;
                process.Close();
            }
            catch (Exception)
            {
                exitCode = -1;
            }

            return exitCode;
        }        
    }

    /// <summary>
    /// Row bound to the progress display. Setting a notifying property refreshes the controls bound
    /// to it.
    /// </summary>
    public class ProductInfo : INotifyPropertyChanged
    {
        private string _version;
        private string _installedVersion;
        private bool _select;
        private string _backColorEx;
        private int _progress;
        private string _progressImage;
        private bool _isEnabledEx;
        private string _fileName;
        private bool _visible;

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so set them before the row is bound.
        /// </summary>
        public string Group { get; set; }
        public string Action { get; set; }
        public string ICS { get; set; }
        public string ProductDisplayName { get; set; }
        public string ProductCode { get; set; }

        /// <summary>
        /// Each notifying setter raises PropertyChanged even when the value is unchanged. The name
        /// passed must match the property name exactly, or bindings miss the update.
        /// </summary>
        public string Version 
        { 
            get
            {
                return _version;
            }
            set
            {
                _version = value;
                OnPropertyChanged("Version");
            }
        }
        public string InstalledVersion 
        {
            get
            {
                return _installedVersion;
            }
            set
            {
                _installedVersion = value;
                OnPropertyChanged("InstalledVersion");
            }
        }
        public bool Select 
        {
            get
            {
                return _select;
            }
            set
            {
                _select = value;
                OnPropertyChanged("Select");
            }
        }
        /// <summary>
        /// Raises no change notification either.
        /// </summary>
        public bool Duplicate { get; set; }

        public bool IsEnabledEx 
        {
            get
            {
                return _isEnabledEx;
            }
            set
            {
                _isEnabledEx = value;
                OnPropertyChanged("IsEnabledEx");
            }
        }
        public string BackColorEx 
        {
            get
            {
                return _backColorEx;
            }
            set
            {
                _backColorEx = value;
                OnPropertyChanged("BackColorEx");
            }
        }
        public int Progress 
        {
            get
            {
                return _progress;
            }
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }
        public string ProgressImage 
        {
            get
            {
                return _progressImage;
            }
            set
            {
                _progressImage = value;
                OnPropertyChanged("ProgressImage");
            }
        }

        public string FileName 
        {
            get 
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
                OnPropertyChanged("FileName");
            }
        }

        public bool Visible 
        {
            get
            {
                return _visible;
            }
            set
            {
                _visible = value;
                OnPropertyChanged("Visible");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null handler, meaning no subscribers, is skipped.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));            
        }
    }

    /// <summary>
    /// Static helpers for the work behind the wizard: the lab application, services, the values
    /// DM and the setups share in the registry, checksum records, MSI log names and the files the
    /// instrument control software (ICS) keeps in its install folder.
    /// </summary>
    public static class Utilities
    {
        private const string EmpowerKey = @"SOFTWARE\Talrelor\Empower";
        private const string DMKey = @"SOFTWARE\Talrelor\DM";
        private const string InstrumentsKey = @"SOFTWARE\Talrelor\Instruments";
        private const string SetupKey = @"SOFTWARE\Talrelor\Instruments\Setup\";

        /// <summary>
        /// Process name of the .NET Framework 3.5 redistributable that RepairDotNet runs from the
        /// DotNetFX folder beside DM.exe.
        /// </summary>
        private const string DotNetSetup = "dotnetfx35";

        /// <summary>
        /// The checksum shell copy made last, restored by RestoreChecksumShell.
        /// </summary>
        private static string lastChecksumBackup = string.Empty;

        /// <summary>
        /// Whether the lab application is installed, read from the registry on every call.
        /// </summary>
        public static bool IsEmpower
        {
            get
            {
                string version = string.Empty;
                return IsEmpowerInstalled(ref version);
            }
        }

        public static string ICSInstalledDir
        {
            get
            {
                return GetICSInstallDir();
            }
        }

        /// <summary>
        /// A deep copy made through XAML, so a page can show the previous page's panel while that
        /// panel still belongs to the previous page. Event handlers are not copied.
        /// </summary>
        public static FrameworkElement CloneFrameworkElement(FrameworkElement element)
        {
            return (FrameworkElement)XamlReader.Parse(XamlWriter.Save(element));
        }

        /// <summary>
        /// The lab application counts as installed only when its BinDirectory holds Empower.exe.
        /// version receives its SetupVersion (e.g. "3.6.1-J") when the key has one.
        /// </summary>
        public static bool IsEmpowerInstalled(ref string version)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EmpowerKey, false))
            {
                if (key == null)
                {
                    return false;
                }

                string binDirectory = key.GetValue("BinDirectory") as string;
                string setupVersion = key.GetValue("SetupVersion") as string;

                if (setupVersion != null)
                {
                    version = setupVersion;
                }

                return !string.IsNullOrEmpty(binDirectory) && File.Exists(Path.Combine(binDirectory, "Empower.exe"));
            }
        }

        /// <summary>
        /// Determines if the lab application is actively running by looking for a process that has
        /// mil0.dll loaded. Its service TalrelorService would hold that module inside svchost, so
        /// the service is stopped first (and stays stopped).
        /// </summary>
        public static bool IsEmpowerRunning()
        {
            bool retVal = false;
            string fileName = "mil0.dll";

            StopService("TalrelorService");

            foreach (Process proc in Process.GetProcesses())
            {
                try
                {
                    // Reading Modules throws for processes that deny access or have exited.
                    foreach (ProcessModule mod in proc.Modules)
                    {
                        if (mod.FileName.Contains(fileName))
                        {
                            retVal = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return retVal;
        }

        /// <summary>
        /// The mass spectrometry application counts as installed when the folder in its Mlynx value
        /// holds InletKernel.exe.
        /// </summary>
        public static bool IsMassLynx()
        {
            string path = RegistryUtil.RegGetValue(@"SOFTWARE\Micromass", "Mlynx");

            return !string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "InletKernel.exe"));
        }

        /// <summary>
        /// Determines if the current user is an administrator
        /// </summary>
        public static bool IsAnAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Windows 7 is version 6.1.
        /// </summary>
        public static bool Win7OrGreater()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 1);
        }

        /// <summary>
        /// Whether a service of that name (any case) is installed.
        /// </summary>
        public static bool FindService(string serviceName)
        {
            bool foundService = false;

            try
            {
                foreach (ServiceController svc in ServiceController.GetServices())
                {
                    if (svc.ServiceName.ToUpper() == serviceName.ToUpper())
                    {
                        foundService = true;
                    }
                }
            }
            catch (ArgumentException)
            {
            }

            return foundService;
        }

        /// <summary>
        /// Stops the service and waits until it has stopped. True only when this call stopped a
        /// running service, so the caller restarts only what it stopped.
        /// </summary>
        public static bool StopService(string serviceName)
        {
            bool ret = false;

            try
            {
                foreach (ServiceController svc in ServiceController.GetServices())
                {
                    if (svc.ServiceName.ToUpper() == serviceName.ToUpper() && svc.Status == ServiceControllerStatus.Running)
                    {
                        svc.Stop();
                        svc.WaitForStatus(ServiceControllerStatus.Stopped);
                        ret = true;
                    }
                }
            }
            catch (ArgumentException)
            {
            }

            return ret;
        }

        /// <summary>
        /// Starts the service unless it is running, and waits until it runs.
        /// </summary>
        public static void StartService(string serviceName)
        {
            try
            {
                foreach (ServiceController svc in ServiceController.GetServices())
                {
                    if (svc.ServiceName.ToUpper() == serviceName.ToUpper() && svc.Status != ServiceControllerStatus.Running)
                    {
                        svc.Start();
                        svc.WaitForStatus(ServiceControllerStatus.Running);
                    }
                }
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// The Reboot value under SOFTWARE\Talrelor\DM: 1 from the start of a .NET repair until the
        /// companion setup has run; 0 when absent.
        /// </summary>
        public static int GetRebootRegValue()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DMKey))
            {
                object value = (key != null) ? key.GetValue("Reboot") : null;
                return (value is int) ? (int)value : 0;
            }
        }

        public static void SetRebootRegValue(int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DMKey))
            {
                key.SetValue("Reboot", value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Blocks while the .NET repair that RepairDotNet started is still running.
        /// </summary>
        public static void WaitForRepair()
        {
            Logger.WriteToLog(Properties.Resources.WaitDotNetRepaired, true);

            while (Process.GetProcessesByName(DotNetSetup).Length > 0)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Repairs the .NET Framework whose assembly cache the start-up check found damaged, by
        /// running the redistributable from the DotNetFX folder beside DM.exe quietly and without a
        /// restart, and waits for it. The Reboot value is set first, so a scan-only run started
        /// meanwhile waits for the repair.
        /// </summary>
        public static void RepairDotNet()
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string setup = Path.Combine(folder, "DotNetFX\\" + DotNetSetup + ".exe");

            if (File.Exists(setup))
            {
                SetRebootRegValue(1);
                ProcessUtil.CreateProcess(setup, "/q /norestart");
            }
        }

        public static void RunAutoLoader()
        {
            string autoloaderPath = RegistryUtil.RegGetValue("SOFTWARE\\Talrelor\\Instruments\\Setup\\AutoLoader", "InstallPath");

            // An empty install path means the loader is not installed, so nothing is launched.
            if (autoloaderPath != "")
            {
                string filePath = Path.Combine(autoloaderPath, "AutoLoader.exe");
                ProcessUtil.CreateProcess(filePath, "", false);
            }
        }

        /// <summary>
        /// The DMMode value under SOFTWARE\Talrelor\DM, "true" or "false". The work sets it false
        /// while setups run and true when it is done.
        /// </summary>
        public static void SetDmMode(bool value)
        {
            RegistryUtil.RegSetValue(DMKey, "DMMode", value ? "true" : "false");
        }

        /// <summary>
        /// The Windows Installer log for one run: TEMP\&lt;product&gt;_&lt;suffix&gt;.log, e.g.
        /// "INFRA_R.log". The suffix tells the run apart: I install, R remove, U upgrade, I1/I2
        /// retries. Characters a file name cannot hold become '_'.
        /// </summary>
        public static string MsiLogFile(string productName, string suffix)
        {
            string name = productName;

            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            return Path.Combine(Path.GetTempPath(), string.Format("{0}_{1}.log", name, suffix));
        }

        /// <summary>
        /// The checksum shell is the Checksum folder in the ICS install folder, which the setups
        /// update. This copies its files to TEMP\folder\name before a step; nothing is copied when
        /// the folder does not exist.
        /// </summary>
        public static void BackupChecksumShell(string folder, string name)
        {
            try
            {
                string shell = Path.Combine(GetICSInstallDir(), "Checksum");

                if (Directory.Exists(shell))
                {
                    string backup = Path.Combine(Path.Combine(Path.GetTempPath(), folder), name);
                    Directory.CreateDirectory(backup);

                    foreach (string file in Directory.GetFiles(shell))
                    {
                        File.Copy(file, Path.Combine(backup, Path.GetFileName(file)), true);
                    }

                    lastChecksumBackup = backup;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }

        /// <summary>
        /// Puts back the checksum shell files that the previous step removed, from the last backup
        /// made under TEMP\folder. Files still present are left as that step wrote them.
        /// </summary>
        public static void RestoreChecksumShell(string folder)
        {
            try
            {
                if (lastChecksumBackup.Length > 0 && Path.GetDirectoryName(lastChecksumBackup) == Path.Combine(Path.GetTempPath(), folder))
                {
                    string shell = Path.Combine(GetICSInstallDir(), "Checksum");
                    Directory.CreateDirectory(shell);

                    foreach (string file in Directory.GetFiles(lastChecksumBackup))
                    {
                        string target = Path.Combine(shell, Path.GetFileName(file));

                        if (!File.Exists(target))
                        {
                            File.Copy(file, target);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }

        /// <summary>
        /// Records the MD5 checksum of every file under the lab application's BinDirectory in
        /// TEMP\folder\tag.md5 ("hash  relative path" lines, sorted), so the records taken before
        /// and after the work show what it changed. A file that cannot be read is left out.
        /// </summary>
        public static void RunEmpowerChecksum(string folder, string tag)
        {
            try
            {
                string binDirectory = RegistryUtil.RegGetValue(EmpowerKey, "BinDirectory");
                string records = Path.Combine(Path.GetTempPath(), folder);
                Directory.CreateDirectory(records);

                string[] files = Directory.GetFiles(binDirectory, "*", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                using (MD5 md5 = MD5.Create())
                using (StreamWriter writer = new StreamWriter(Path.Combine(records, tag + ".md5")))
                {
                    foreach (string file in files)
                    {
                        try
                        {
                            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                                writer.WriteLine("{0}  {1}", hash, file.Substring(binDirectory.Length).TrimStart('\\', '/'));
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }

        /// <summary>
        /// Deletes the Transforms value of the product's Windows Installer registration
        /// (SOFTWARE\Classes\Installer\Products\&lt;packed product code&gt;), so the uninstall that
        /// follows does not fail on a cached transform (.mst) that is missing.
        /// </summary>
        public static void DeleteTransforms(string productCode)
        {
            try
            {
                // The packed code reverses the first three groups of the GUID and swaps each pair
                // of digits of the rest: {12345678-ABCD-EF01-2345-6789ABCDEF01} packs to
                // 87654321DCBA10FE32547698BADCFE10.
                string hex = new Guid(productCode).ToString("N").ToUpperInvariant();
                StringBuilder packed = new StringBuilder();
                int start = 0;

                foreach (int length in new int[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 })
                {
                    char[] part = hex.ToCharArray(start, length);
                    Array.Reverse(part);
                    packed.Append(part);
                    start += length;
                }

                RegistryUtil.RegDeleteValue("HKLM", @"SOFTWARE\Classes\Installer\Products\" + packed, "Transforms", SystemInfo.Is64BitOperatingSystem);
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }

        /// <summary>
        /// A setup leaves its result in SOFTWARE\Talrelor\Instruments\Setup\&lt;product&gt;: ExitCode
        /// (returned; -1 when absent) and ExitMessage (message; "" when absent).
        /// </summary>
        public static int GetSetupExitCodeAndMessage(string productName, out string message)
        {
            int exitCode = -1;
            message = string.Empty;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SetupKey + productName))
                {
                    if (key != null)
                    {
                        exitCode = (int)key.GetValue("ExitCode", -1);
                        message = (string)key.GetValue("ExitMessage", string.Empty);
                    }
                }
            }
            catch (Exception)
            {
            }

            return exitCode;
        }

        /// <summary>
        /// Writes message as the product's ExitMessage with ExitCode 0, so a reported failure is
        /// not reported again on the next run.
        /// </summary>
        public static void SetSetupExitCodeAndMessage(string productName, string message)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SetupKey + productName))
            {
                key.SetValue("ExitCode", 0, RegistryValueKind.DWord);
                key.SetValue("ExitMessage", message, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Deletes the firmware files of a removed product from the ICS Firmware folder: the .sft
        /// files whose names begin with the product name (any case).
        /// </summary>
        public static void RemoveFirmware(string productName)
        {
            DeleteFirmware(productName + "*.sft");
        }

        /// <summary>
        /// Deletes every .sft file in the ICS Firmware folder.
        /// </summary>
        public static void RemoveAllFirmware()
        {
            DeleteFirmware("*.sft");
        }

        private static void DeleteFirmware(string pattern)
        {
            try
            {
                string firmwareDir = Path.Combine(GetICSInstallDir(), "Firmware");

                if (Directory.Exists(firmwareDir))
                {
                    foreach (string file in Directory.GetFiles(firmwareDir, pattern))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }

        /// <summary>
        /// Full paths of every copy of the file in the global assembly caches: %WinDir%\assembly
        /// (GAC, GAC_32, GAC_64, GAC_MSIL) and %WinDir%\Microsoft.NET\assembly. Empty when none.
        /// </summary>
        public static ArrayList FindAssemblyFromGAC(string assemblyFileName)
        {
            ArrayList paths = new ArrayList();
            string windir = Environment.GetEnvironmentVariable("WinDir");

            if (!string.IsNullOrEmpty(windir))
            {
                foreach (string cache in new string[] { "assembly", "Microsoft.NET\\assembly" })
                {
                    try
                    {
                        string root = Path.Combine(windir, cache);

                        if (Directory.Exists(root))
                        {
                            paths.AddRange(Directory.GetFiles(root, assemblyFileName, SearchOption.AllDirectories));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteToErrorLog(e.Message);
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// csidl is a CSIDL number; Environment.SpecialFolder uses the same numbers.
        /// </summary>
        public static string GetSpecialFolderPath(int csidl)
        {
            return Environment.GetFolderPath((Environment.SpecialFolder)csidl);
        }

        /// <summary>
        /// The ICS install folder: the InstallPath value under SOFTWARE\Talrelor\Instruments, or
        /// Program Files\Talrelor\Instruments when the value is absent.
        /// </summary>
        public static string GetICSInstallDir()
        {
            string path = RegistryUtil.RegGetValue(InstrumentsKey, "InstallPath");

            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Talrelor\\Instruments");
            }

            return path;
        }
    }
}
