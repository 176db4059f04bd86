/*
 * Provides helpers for a deployment tool: checking for administrator rights, finding installed
 * applications through HKLM registry keys, finding and killing processes by the modules they have
 * loaded, reading setup exit results, and starting, stopping, finding or deleting Windows
 * services. The service helpers all go through ServiceController.GetServices and compare names
 * case-insensitively by upper-casing both sides. IsEmpowerRunning and StartEmpowerServices share
 * the static talrelorServiceStopped flag, so TalrelorService is restarted only if IsEmpowerRunning
 * was called first and actually stopped it. Most methods catch exceptions and return a default
 * value rather than throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager
{
    class Utilities
    {
        /// <summary>
        /// Set when IsEmpowerRunning stopped TalrelorService, so StartEmpowerServices restarts it
        /// only in that case. It is static, so the value holds for every later call.
        /// </summary>
        public static bool talrelorServiceStopped = false;

        /// <summary>
        /// Determines if the current user is an administrator
        /// </summary>
        public static bool IsAnAdministrator()
        {
            // The check uses the token of the user running this process; under UAC, an unelevated
            // process of an administrator reports false.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Determines if the Empower application is installed on the computer and returns path if True
        /// </summary>
        /// <returns>status</returns>
        public static bool IsEmpower(ref string empowerBinDir)
        {
            bool retVal = false;
            string path = string.Empty;

            // The key is opened read-only; a missing key gives null, which leaves path empty and
            // the result false.
            using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Talrelor\Empower", false))
            {
                if (regKey == null)
                {
                    retVal = false;
                }
                else
                {
                    // A missing BinDirectory value gives null, which the cast keeps; the non-empty
                    // test after the using block then skips the file check.
                    path = (string)regKey.GetValue("BinDirectory");

                    if (path == string.Empty)
                    {
                        retVal = false;
                    }
                    else
                    {
                        empowerBinDir = path;
                    }

                    regKey.Close();
                }
            }

            // A registry entry alone is not enough: true comes only when Empower.exe exists in
            // that directory, e.g. a BinDirectory of C:\Empower is checked as
            // C:\Empower\Empower.exe.
            if (path != null && path != string.Empty)
            {
                retVal = false;
                string fileName = "Empower.exe";
                string empowerPath = Path.Combine(path, fileName);

                if (File.Exists(empowerPath))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Determines if the MassLynx application is installed on the computer and returns path if True
        /// </summary>
        public static bool IsMassLynx(ref string massLynxBinDir)
        {
            bool retVal = false;
            string path = string.Empty;

            // A missing Micromass key is skipped, so path stays empty and the method returns
            // false.
            using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Micromass", false))
            {
                if (regKey != null)
                {
                    path = (string)regKey.GetValue("Mlynx");

                    if (path == string.Empty)
                    {
                        retVal = false;
                    }
                    else
                    {
                        massLynxBinDir = path;
                    }

                    regKey.Close();
                }
            }

            if (path != null && path != string.Empty)
            {
                // MassLynx counts as installed only if InletKernel.exe is found in the Mlynx
                // directory.
                string fileName = "InletKernel.exe";
                string mlPath = Path.Combine(path, fileName);

                if (File.Exists(mlPath))
                {
                    retVal = true;
                }
            }

            return retVal;
        }


        /// <summary>
        /// Determines if Empower is actively running by checking for loaded mil0.dll
        /// This is possible if Empower service is running inside svchost
        /// if the service is running then we try to stop it and wait until it has stopped.
        /// </summary>
        public static bool IsEmpowerRunning()
        {
            bool retVal = false;
            string fileName = "mil0.dll";
            string talrelorService = "TalrelorService";

            // The flag is set only when StopService stopped a running instance, so the later
            // restart undoes only this tool's change; being static, it stays set for later calls.
            if (StopService(talrelorService))
            {
                talrelorServiceStopped = true;
            }

            // The result is true if any process has loaded a module whose path contains mil0.dll;
            // the scan goes on through every process even after a match, and Contains is
            // case-sensitive.
            Process[] allProcs = Process.GetProcesses();

            foreach (Process proc in allProcs)
            {
                ProcessModuleCollection mods;
                try
                {
                    // Reading Modules throws for processes this process may not inspect or that
                    // have exited; the empty catch skips just that process.
                    mods = proc.Modules;

                    foreach (ProcessModule mod in mods)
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
        /// Kills each process that has loaded a module whose path contains ICSCommon; processes
        /// whose modules cannot be read, and failures of Kill, are passed over by the empty catch.
        /// </summary>
        public static void StopICSProcesses()
        {
            string fileName = "ICSCommon";

            Process[] allProcs = Process.GetProcesses();

            foreach (Process proc in allProcs)
            {
                ProcessModuleCollection mods;

                try
                {
                    mods = proc.Modules;

                    foreach (ProcessModule mod in mods)
                    {
                        if (mod.FileName.Contains(fileName))
                        {
                            // The process is killed only while at least one process with its name
                            // is still listed.
                            Process[] dupeProcess = Process.GetProcessesByName(proc.ProcessName);

                            if (dupeProcess.Length > 0)
                            {
                                proc.Kill();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
       
        public static int GetSetupExitCodeAndMessage(string productName, out string exitMessage)
        {
            // -1 stands for no result: the key is missing or reading it failed.
            int retVal = -1;
            string key = @"SOFTWARE\Talrelor\Instruments\Setup\" + productName;
            exitMessage = "";
            try
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                {
                    if (regKey != null)
                    {
                        // If ExitCode is not stored as a DWORD the cast throws; the catch then
                        // leaves -1 and the empty message.
                        retVal = (int)regKey.GetValue("ExitCode", -1);
                        // When ExitMessage is absent, the unknown-error text from the resources is
                        // returned instead.
                        exitMessage = (string)regKey.GetValue("ExitMessage", Properties.Resources.LogUnknownError);
                        regKey.Close();
                    }
                }
            }
            catch (Exception)
            {
            }

            return retVal;
        }

        public static void RunAutoLoader()
        {
            // AutoLoader.exe is launched only when a non-empty install path is read; an empty
            // result skips the launch.
            string autoloaderPath = RegistryUtil.RegGetValue("SOFTWARE\\Talrelor\\Instruments\\Setup\\AutoLoader", "InstallPath");

            if (autoloaderPath != "")
            {
                string filePath = Path.Combine(autoloaderPath, "AutoLoader.exe");
                ProcessUtil.CreateProcess(filePath, "", false);
            }
        }

        /// <summary>
        /// Start a windows service by name.
        /// </summary>
        public static void StartService(string svcName)
        {
            ServiceController[] allSvcs;

            try
            {
                // Every service whose name matches ignoring case and is not Running is started.
                // Only ArgumentException and the service TimeoutException are caught; other
                // exceptions reach the caller.
                allSvcs = ServiceController.GetServices();
                foreach (ServiceController svc in allSvcs)
                {
                    if (svc.ServiceName.ToUpper() == svcName.ToUpper() && svc.Status != ServiceControllerStatus.Running)
                    {
                        svc.Start();
                        // A service that does not report Running within the service manager's
                        // usual 30 seconds is left as it is.
                        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            catch (System.ServiceProcess.TimeoutException)
            {
            }
        }

        /// <summary>
        /// Stops a windows service by name
        /// </summary>
        /// <returns>true if stopped</returns>
        public static bool StopService(string svcName)
        {
            bool ret = false;
            ServiceController[] allSvcs;

            try
            {
                allSvcs = ServiceController.GetServices();
                foreach (ServiceController svc in allSvcs)
                {
                    // Only a Running service is stopped, so true means this call stopped it; a
                    // service already stopped or stopping returns false.
                    if (svc.ServiceName.ToUpper() == svcName.ToUpper() && svc.Status == ServiceControllerStatus.Running)
                    {
                        svc.Stop();
                        // If the wait times out, the exception is caught before ret is set, so the
                        // method returns false.
                        svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        ret = true;
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            catch (System.ServiceProcess.TimeoutException)
            {
            }

            return ret;
        }

        /// <summary>
        /// Delete a Windows service from the registry
        /// </summary>
        public static void DeleteService(string svcName)
        {
            try
            {
                // Backslashes are doubled and single quotes escaped so the name fits inside the
                // quoted WQL string literal; a null name becomes an empty string.
                string escapedName = (svcName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + escapedName + "'"))
                using (ManagementObjectCollection services = mos.Get())
                foreach (ManagementObject queryObj in services)
                {
                    using (queryObj)
                        queryObj.Delete();
                }
            }
            catch (Exception ex)
            {
                // Any failure of the query or the delete is written to the console rather than
                // thrown.
                Console.Write(ex.Message);
            }
        }

        /// <summary>
        /// Find the service by name, and returns true if found else false
        /// </summary>
        public static bool FindService(string svcName)
        {
            bool foundService = false;

            ServiceController[] allSvcs;

            try
            {
                allSvcs = ServiceController.GetServices();
                foreach (ServiceController svc in allSvcs)
                {
                    // The loop keeps going after a match; the result is true if any installed
                    // service name matches ignoring case.
                    if (svc.ServiceName.ToUpper() == svcName.ToUpper())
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

        public static void StartEmpowerServices()
        {
            string lccServer = "AcquityLCCServer";

            // The LCC server is started only if it is installed. TalrelorService is restarted only
            // if this tool stopped it.
            if (FindService(lccServer))
            {
                // StartService does nothing if the service is already Running.
                StartService(lccServer);
            }

            // The flag is not cleared here, so any later call tries again to start
            // TalrelorService.
            if (talrelorServiceStopped)
            {
                StartService("TalrelorService");
            }

        }
    }
}
