/*
 * Runs one whole deployment session inside the window's constructor and then shuts the application
 * down. It opens the log and a flag file and hooks an unhandled-exception logger. It then passes a
 * series of gates: executable name, scan-only mode, invalid exit and administrator rights. Each
 * gate that fails removes the flag file, closes the log and shuts down early. Past the gates,
 * either the wizard or SilentHandler performs the chosen operation and leaves its result in the
 * static reboot flag. The tail writes the footer, closes the log, copies the log to a network
 * folder in silent mode and restarts through WMI's Win32Shutdown; static fields carry this state
 * into the static helpers.
 */
namespace Talrelor.Deployment
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.ServiceProcess;
    using System.Windows;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set from the command-line parameters only in the silent branch. While it stays empty,
        /// Directory.Exists returns false, so CopyLogFileToNetworkLocation copies nothing.
        /// </summary>
        private static string logFileNetworkLocation = string.Empty;
        /// <summary>
        /// Picks the "err_" prefix for the log copied to the network folder.
        /// </summary>
        private static bool error = false;
        /// <summary>
        /// Filled either by the wizard's Restart choice or by SilentHandler.RebootRequired, and
        /// read by the restart logic at the end of the constructor.
        /// </summary>
        private static bool reboot = false;
        private static bool installAction = false;
        /// <summary>
        /// Set from Utilities.IsEmpowerInstalled and read by the static helpers too. Most writes to
        /// the Empower log are made only when it is true.
        /// </summary>
        private static bool isEmpower;
        /// <summary>
        /// Only the wizard sets this, and only the interactive tail reads it.
        /// </summary>
        private static bool launchAutoLoader;
        private bool dialogResult;
        /// <summary>
        /// Operation picked in the wizard; it keeps its default when the wizard returns no data.
        /// </summary>
        private ACTION action;
        private string productName = Properties.Resources.AppName;

        public MainWindow()
            {
            this.InitializeComponent();

            // The log and flag file are opened before anything else. Each early exit below, and
            // the normal tail, delete the flag file again.
            Logger.OpenLogFile();
            Logger.CreateFlagFile();

            try
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                // Registered first, so an exception escaping any later step is still logged and
                // ends the application.
                currentDomain.UnhandledException += CurrentDomain_UnhandledException;

                var App_exe_filename = Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // Continues only under the name DM.exe or in scan-only mode. For example, a copy
                // named Setup.exe without the scan-only switch quits here, while the same copy
                // with it goes on to the scan-only branch.
                if ((App_exe_filename != "DM.exe") && (!App.dmParams.ScanOnly))
                {
                    Logger.DeleteFlagFile();
                    Logger.CloseLogFile();
                    Application.Current.Shutdown();
                    // Shutdown only asks the application to end, so the return is needed to keep
                    // the rest of the constructor from running.
                    return;
                }
            }
            catch
            {
            }

            try
            {
                // When MSI logging is requested, this sets the Windows Installer policy value
                // "Logging" under the key below. A failure is logged and setup carries on.
                if (App.dmParams.MsiLogging)
                {
                    string strKeyName = @"SOFTWARE\Policies\Microsoft\Windows\Installer";
                    string strValueName = "Logging";
                    string strValue = "voicewarmupx";
                    RegistryUtil.RegSetValue(strKeyName, strValueName, strValue);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            string version = string.Empty;

            try
            {
                // The culture is switched when the product is found installed or a language was
                // given on the command line. If that fails, the failure is logged and setup
                // continues without it.
                isEmpower = Utilities.IsEmpowerInstalled(ref version);

                if (isEmpower || !string.IsNullOrEmpty(App.dmParams.Language))
                {
                InitializeResources.SetCulture();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Logger.WriteToAllLogs("InitializeResources.SetCulture");
            }

            // Scan-only mode writes no header. If the reboot registry value is 1 it waits in
            // WaitForRepair, then cleans up and exits.
            if (App.dmParams.ScanOnly)
            {
                if (Utilities.GetRebootRegValue() == 1)
                {
                    Utilities.WaitForRepair();
                }

                Logger.DeleteFlagFile();
                Logger.CloseLogFile();
                Application.Current.Shutdown();
                return;
            }

            string msg = string.Empty;

            // Uses a 12-hour clock with an AM/PM marker.
            string DATE_FORMAT = "yyyy/MM/dd hh:mm:ss tt";

            DateTime date = DateTime.Now;

            string DMVersion = string.Empty;

            try
            {
                // Reads the file version resource of the running executable. On failure DMVersion
                // stays empty and the header is still written.
                System.Reflection.Assembly thisExe;
                thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                FileVersionInfo fileVersionInfo;
                fileVersionInfo = FileVersionInfo.GetVersionInfo(thisExe.Location);
                DMVersion = fileVersionInfo.FileVersion;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            msg = string.Format(Properties.Resources.LoggingStarted, date.ToString(DATE_FORMAT), DMVersion);

            // The start header always goes to the main log and goes to the Empower log only when
            // that product is installed.
            if (isEmpower)
            {
            Logger.WriteToEmpowerLog(msg);
            }

            Logger.WriteToLog(msg);

            bool DotNetRepairRequired = false;

            #region Check for StrongNameSignature

            // Directory.GetFiles throws when the GAC folder is missing or can't be read. Any
            // exception here is taken to mean .NET needs repair.
            try
            {
                string windir = Environment.GetEnvironmentVariable("WinDir");
                string folderPath = Path.Combine(windir, @"assembly\GAC_32\System.EnterpriseServices\2.0.0.0__b03f5f7f11d50a3a");

                string[] files = Directory.GetFiles(folderPath);

            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
                DotNetRepairRequired = true;
            }

            if (DotNetRepairRequired)
            {
                msg = Properties.Resources.LogDotNetRepairLaunched;
                Logger.WriteToAllLogs(msg);
                Utilities.RepairDotNet();
                msg = Properties.Resources.LogDotNetRepairCompleted;
                Logger.WriteToAllLogs(msg);
            }
            #endregion

            // Empower3_ICS based batch file cannot run invalid exe - thus this mechanism
            if (App.dmParams.InvalidExit)
            {
                // Invalid-exit mode logs the UI level, the rebuilt command line, the termination
                // message and App.dmParams.LastErrorMessage, then stops. The first two Empower-log
                // writes here are made whatever isEmpower is.
                Logger.WriteToEmpowerLog(string.Format(Properties.Resources.LogUILevel, "\t", Properties.Resources.UILevelSilent));

                string quotedArg = string.Empty;
                string args = string.Empty;

                // Rebuilds the command line by quoting arguments that contain a space and joining
                // them with single spaces. For example, {"/s", "C:\My Logs"} gives /s "C:\My
                // Logs". An empty first argument leaves args empty, so the next one is not
                // preceded by a space.
                foreach (string arg in App.Args)
                {
                    quotedArg = arg.Contains(" ") ? string.Format("\"{0}\"", arg) : arg;
                    args = string.CompareOrdinal(args, string.Empty) == 0 ? quotedArg : string.Format("{0} {1}", args, quotedArg);
                }

                Logger.WriteToEmpowerLog(string.Format(Properties.Resources.LogCommandLine, "\t", args));

                string message = Properties.Resources.SilentSetupTerminated;

                if (isEmpower)
                {
                    Logger.WriteToEmpowerLog(message, true);
                    Logger.WriteToEmpowerLog(App.dmParams.LastErrorMessage, true);
                }

                Logger.WriteToLog(message, true);
                Logger.WriteToLog(App.dmParams.LastErrorMessage, true);

                // Takes a fresh timestamp so the stop line shows the time of termination, not of
                // start.
                DATE_FORMAT = "yyyy/MM/dd hh:mm:ss tt";
                date = DateTime.Now;

                msg = string.Format(Properties.Resources.LoggingStopped, date.ToString(DATE_FORMAT));
                Logger.WriteToAllLogs(msg);
                Logger.WriteToAllLogs(string.Empty, false);
                Logger.DeleteFlagFile();
                Logger.CloseLogFile();

                Application.Current.Shutdown();
                return;
            }

            // Check for administrator privilege
            if (!Utilities.IsAnAdministrator())
            {
                if (!App.dmParams.Silent)
                {
                    MessageBox.Show(Properties.Resources.AdminPrivilege, Properties.Resources.TalrelorInstrumentDrivers, MessageBoxButton.OK);
                }
                else
                {
                    Logger.WriteToLog(Properties.Resources.AdminPrivilege);

                    if (isEmpower)
                    {
                        Logger.WriteToEmpowerLog(Properties.Resources.AdminPrivilege, true);
                    }
                }

                Logger.WriteFooter(isEmpower);
                Logger.DeleteFlagFile();
                Logger.CloseLogFile();
                Application.Current.Shutdown();
                return;
            }

            // The wizard runs only when neither Silent nor DisplayHelp is set. DisplayHelp is
            // tested first in the else branch, so with both switches only the help box appears.
            if (!App.dmParams.Silent && !App.dmParams.DisplayHelp)
            {
                this.RunWizards();
            }
            else
            {
                if (App.dmParams.DisplayHelp)
                {
                    // #VER# in the help text becomes the executable's product version.
                    msg = Properties.Resources.CommandLineArguments.Replace("#VER#", System.Windows.Forms.Application.ProductVersion);
                    MessageBox.Show(msg, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // stop Insight service
                    bool InsightServiceStarted = false;
                    var ServiceName = "ConnectionsInsight";
                    // InsightServiceStarted holds StopService's result. The service is restarted
                    // below only when that stop reported true.
                    if (Utilities.FindService(ServiceName))
                    {
                        InsightServiceStarted = Utilities.StopService(ServiceName);
                    }

                    // silent operation, so dump using header to log files.
                    Logger.WriteToEmpowerLog(string.Format(Properties.Resources.LogUILevel, "\t", Properties.Resources.UILevelSilent));
                    // The same UI-level line goes to the main log with format and heading turned
                    // off.
                    Logger.WriteToLog(string.Format(Properties.Resources.LogUILevel, "\t", Properties.Resources.UILevelSilent), format: false, heading: false);
                    string quotedArg = string.Empty;
                    string silentArgs = string.Empty;

                    // Quotes and joins arguments exactly as the invalid-exit branch does.
                    Array.ForEach(App.Args, delegate(string arg)
                    {
                    if (arg.Contains(" "))
                    {
                        quotedArg = string.Format("\"{0}\"", arg);
                    }
                    else
                    {
                        quotedArg = arg;
                    }

                    if (string.CompareOrdinal(silentArgs, string.Empty) == 0)
                    {
                        silentArgs = quotedArg;
                    }
                    else
                    {
                        silentArgs = string.Format("{0} {1}", silentArgs, quotedArg);
                    }
                    });
                    Logger.WriteToEmpowerLog(string.Format(Properties.Resources.LogCommandLine, "\t", silentArgs));
                    Logger.WriteToLog(string.Format(Properties.Resources.LogCommandLine, "\t", silentArgs), format: false, heading: false);

                    // SilentHandler performs the operation chosen by the command-line parameters.
                    // Its RebootRequired is read only after ExecuteSelection returns.
                    SilentHandler silentHandler = new SilentHandler();

                    // log file network location specified in App.params.
                    logFileNetworkLocation = App.dmParams.LogFileNetworkLocation;

                    silentHandler.ExecuteSelection(App.dmParams);
                    reboot = silentHandler.RebootRequired;

                    // TFS001502792
                    msg = string.Format(Properties.Resources.LogNetworkPathNotFound, logFileNetworkLocation);
                    if (Directory.Exists(logFileNetworkLocation) == false)
                    {
                    Logger.WriteToLog(msg, true);
                    Logger.WriteToEmpowerLog(msg, true);
                    }
                    else
                    {
                    // check we have write access to log file network location.
                        try
                        {
                            // create file
                            var filepath = Path.Combine(logFileNetworkLocation, System.Environment.MachineName + ".tmp");

                            // Checks write access by creating, writing and deleting a
                            // <machine>.tmp file in the folder. A failure at any of those steps is
                            // reported as access denied.
                            using (FileStream outStream = new FileStream(filepath, FileMode.Create))
                            using (var outStreamWriter = new StreamWriter(outStream))
                            {
                                outStreamWriter.WriteLine("Check access");
                                outStreamWriter.Close();
                                outStream.Close();
                                System.IO.File.Delete(filepath);
                            }
                        }
                        catch (Exception ex)
                        {
                            msg = string.Format(Properties.Resources.LogNetworkAccessDenied, logFileNetworkLocation);
                            Logger.WriteToLog(msg, true);
                            if (isEmpower)
                            {
                                Logger.WriteToEmpowerLog(msg, true);
                            }
                        }
                    }

                    // restart Insight service if we stopped it
                    if (InsightServiceStarted)
                    {
                        Utilities.StartService(ServiceName);
                    }
                }
            }

            // Whether the restart decision came from the wizard or from SilentHandler, it is
            // logged the same way.
            if (reboot)
            {
                // NAMPM005325748 ARM E2695 SETUP CONSOLE - Silent install with restart is not working
                msg = Properties.Resources.RestartRequired;
                if (isEmpower == true)
                {
                Logger.WriteToEmpowerLog(msg, true);
                }

                Logger.WriteToLog(msg, true);
            }

            // The flag file is removed on every path that gets this far. The early exits above
            // remove it and close the log themselves.
            Logger.DeleteFlagFile();

            // Each silent path writes the footer and closes the log before
            // CopyLogFileToNetworkLocation runs. The forced restart comes last, after the copy.
            if (App.dmParams.Silent)
            {
                if (reboot)
                {
                    // With the Restart switch the machine reboots with no prompt. Without it, only
                    // NoRestart is logged.
                    if (App.dmParams.Restart)
                    {
                        msg = Properties.Resources.MustRestartSilent;
                        if (isEmpower)
                        {
                            Logger.WriteToEmpowerLog(msg, true);
                        }

                        Logger.WriteToLog(msg, true);
                        Logger.WriteFooter(isEmpower);
                        Logger.CloseLogFile();
                        CopyLogFileToNetworkLocation();
                        RestartSystemEx();
                    }
                    else
                    {
                        msg = Properties.Resources.NoRestart;
                        if (isEmpower)
                        {
                            Logger.WriteToEmpowerLog(msg, true);
                        }

                        Logger.WriteToLog(msg, true);
                        Logger.WriteFooter(isEmpower);
                        Logger.CloseLogFile();
                        CopyLogFileToNetworkLocation();
                    }
                }
                else
                {
                    Logger.WriteFooter(isEmpower);
                    Logger.CloseLogFile();
                    CopyLogFileToNetworkLocation();
                }
            }
            else
            {
                // TFS001879527 - MSM for Empower reports wrong value for DMReturnStatus. 
                if (launchAutoLoader)
                {
                // The auto loader runs before any restart prompt, so it is started even when the
                // user then reboots.
                Utilities.RunAutoLoader();    
                }

                if (reboot)
                {
                    // RestartSystem writes the footer and closes the log itself for both answers,
                    // so this branch does neither.
                    RestartSystem();
                }
                else
                {
                    Logger.WriteFooter(isEmpower);
                    Logger.CloseLogFile();
                }
            }

            // Reached on every path that gets this far, including after a restart request has been
            // sent.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// ShowDialog blocks until the wizard closes. The wizard's choices are then copied into the
        /// fields read by the constructor's tail; with no WizardData, reboot and launchAutoLoader
        /// keep their earlier values.
        /// </summary>
        public void RunWizards()
        {
            WizardWindow wizard;
            wizard = new WizardWindow();
            this.dialogResult = (bool)wizard.ShowDialog();

            // this null reference was when the user cancelled the wizard which.
            if (wizard.WizardData != null)
            {
                this.action = wizard.WizardData.Operation;
                reboot = wizard.WizardData.Restart;
                launchAutoLoader = wizard.WizardData.LaunchAutoLoader;
            }
        }

        /// <summary>
        /// Asks the user before restarting. On Yes it logs, writes the footer, closes the log and
        /// calls Win32Shutdown through WMI; an exception is written only to the Empower log, and
        /// only when isEmpower is set. On No it logs NoRestart, writes the footer and closes the
        /// log.
        /// </summary>
        public static void RestartSystem()
        {
            string message = Properties.Resources.MustRestart;
            string product = Properties.Resources.AppName;

            MessageBoxResult result = MessageBox.Show(message, product, MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    message = Properties.Resources.MustRestartSilent;

                    if (isEmpower)
                    {
                        Logger.WriteToEmpowerLog(message, true);
                    }

                    Logger.WriteToLog(message, true);
                    Logger.WriteFooter(isEmpower);
                    Logger.CloseLogFile();

                    using (ManagementClass os = new ManagementClass("Win32_OperatingSystem"))
                    {
                        // Binds the WMI class before its method parameters are read.
                        os.Get();

                        // You can't shutdown without security privileges
                        os.Scope.Options.EnablePrivileges = true;
                        ManagementBaseObject methodParams = os.GetMethodParameters("Win32Shutdown");

                        // Flags - decimal 6 - reboot w/ force. The Win32Shutdown.Flags must accept a string.
                        methodParams["Flags"] = "6";
                        // Win32Shutdown takes a Reserved argument alongside Flags; it is passed as
                        // a string like Flags.
                        methodParams["Reserved"] = "0";
                        // The call is made on each instance that Win32_OperatingSystem returns.
                        foreach (ManagementObject manObject in os.GetInstances())
                        {
                            manObject.InvokeMethod("Win32Shutdown", methodParams, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (isEmpower)
                    {
                        Logger.WriteToEmpowerLog(ex.Message, true);
                    }
                }
            }
            else
            {
                string msg = Properties.Resources.NoRestart;
                if (isEmpower)
                {
                    Logger.WriteToEmpowerLog(msg, true);
                }

                Logger.WriteToLog(msg, true);
                Logger.WriteFooter(isEmpower);
                Logger.CloseLogFile();
            }
        }

        /// <summary>
        /// Restarts with no prompt and no footer, because its caller has already written the footer
        /// and closed the log. Errors go to the error log and, when isEmpower is set, to the
        /// Empower log.
        /// </summary>
        public static void RestartSystemEx()
        {
            try
            {
                ManagementClass os = new ManagementClass("Win32_OperatingSystem");
                os.Get();

                // You can't shutdown without security privileges
                os.Scope.Options.EnablePrivileges = true;
                ManagementBaseObject methodParams = os.GetMethodParameters("Win32Shutdown");

                // Flags - decimal 6 - reboot w/ force. The Win32Shutdown.Flags must accept a string.
                methodParams["Flags"] = "6";
                methodParams["Reserved"] = "0";
                foreach (ManagementObject manObject in os.GetInstances())
                {
                    manObject.InvokeMethod("Win32Shutdown", methodParams, null);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
                if (isEmpower)
                {
                    Logger.WriteToEmpowerLog(ex.Message, true);
                }
            }
        }

        /// <summary>
        /// The CopyLogFileToNetworkLocation method.
        /// </summary>
        private static void CopyLogFileToNetworkLocation()
        {
            // Copies %WinDir%\Empower.log to the network folder as
            // <machine>_<yyyy-MM-dd_hh-mm-ss-fff-tt>_Empower3_ICS.log, with "err_" in front when
            // error is set. Millisecond precision keeps runs apart; File.Copy does not overwrite,
            // and any failure is swallowed.
            try
            {
                if (Directory.Exists(logFileNetworkLocation))
                {
                    string fragment = @"Empower.log";
                    string windir = Environment.GetEnvironmentVariable("WinDir");
                    string sourceFile = Path.Combine(windir, fragment);

                    string machineName = System.Environment.MachineName;

                    string DATE_FORMAT = @"yyyy-MM-dd_hh-mm-ss-fff-tt";
                    DateTime date = DateTime.Now;
                    string timestamp = date.ToString(DATE_FORMAT);
                    string destFile = Path.Combine(logFileNetworkLocation, string.Format("{0}_{1}_{2}.log", machineName, timestamp, @"Empower3_ICS"));

                    if (error)
                    {
                        destFile = Path.Combine(logFileNetworkLocation, string.Format("err_{0}_{1}_{2}.log", machineName, timestamp, @"Empower3_ICS"));
                    }

                    File.Copy(sourceFile, destFile);
                }
            }
            catch (Exception)
            {
            }
        }

        // http://stackoverflow.com/questions/2482845/detect-all-unhandled-exceptions-in-c-sharp
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // Writes the message and stack trace to the event log with id 101, then to all logs,
            // and closes the log. The finally block still shuts down if logging throws or the
            // exception object is not an Exception.
            try
            {
                var ex = (Exception)args.ExceptionObject;
                Logger.EventLogWriteEntry(ex.Message, EventLogEntryType.Error, 101);
                Logger.EventLogWriteEntry(ex.StackTrace, EventLogEntryType.Error, 101);

                Logger.WriteToAllLogs("CurrentDomain UnhandledException");
                Logger.WriteToErrorLog(ex.Message);
                Logger.WriteToErrorLog(ex.StackTrace);
                Logger.WriteToLog(ex.Message);
                Logger.WriteToLog(ex.StackTrace);
                Logger.CloseLogFile();
            }
            finally
            {
                Application.Current.Shutdown();
            }
        }
    }
}
