/*
 * Keeps the deployment's text logs and a flag file named icop.tmp. The log streams are static and
 * shared by every caller: OpenLogFile or OpenLogFileEx sets them, the WriteToLog overloads and
 * WriteToErrorLog write to them, and CloseLogFile or CloseLogFileEx releases them. CreateFlagFile
 * puts an empty icop.tmp in each temporary folder it can find, from the process environment, the
 * user profile, WinDir and the user's registry environment values, and DeleteFlagFile removes it
 * from the same places. Every failure in these steps is sent to WriteToErrorLog, so open the logs
 * first if those failures are to be recorded. Except for EventLogWriteEntry, the write methods
 * discard their own exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Management;
using Microsoft.Win32;

namespace Talrelor.Deployment
{
    /// <summary>
    /// All state is static and shared by every instance, so creating or disposing a Logger has no
    /// effect on the open logs.
    /// </summary>
    class Logger : IDisposable
    {
        /// <summary>
        /// Three pairs: log/tw is TEMP\icop.log, log2/tw2 is WinDir\TalrelorICS.log, and
        /// errorLog/errorTw is WinDir\TalrelorICSError.log. Each field stays null until its open
        /// succeeds.
        /// </summary>
        private static FileStream log;
        private static TextWriter tw;
        private static FileStream log2;
        private static TextWriter tw2;
        private static FileStream errorLog;
        private static TextWriter errorTw;

        /// <summary>
        /// Each location has its own try, so a failure in one folder still lets the rest get the
        /// file. File.Create truncates an existing icop.tmp to zero bytes, so a second call leaves
        /// one empty file and adds nothing.
        /// </summary>
        public static void CreateFlagFile()
        {
            string flagFileName = "icop.tmp";
            // TMP is read only when TEMP is unset. If both are unset, this location is skipped.
            string temp = Environment.GetEnvironmentVariable("TEMP");
            if (temp == null)
                temp = Environment.GetEnvironmentVariable("TMP");

            // This is outside any try. An unset WinDir makes Path.Combine throw, and the method
            // then ends before it creates any file.
            string windir = Path.Combine(Environment.GetEnvironmentVariable("WinDir"), "Temp");
            
            try
            {
                if (temp != null)
                    File.Create(Path.Combine(temp, flagFileName)).Close();

            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }

            string localTemp;

            try
            {                
                localTemp = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Temp");
                // The folder is checked first because File.Create does not create missing
                // directories.
                if (Directory.Exists(localTemp))
                    File.Create(Path.Combine(localTemp, flagFileName)).Close();
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }

            try
            {
                if (Directory.Exists(windir))
                    File.Create(Path.Combine(windir, flagFileName)).Close();
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }


            // valueName and registryKey are reused for each lookup below. They are not read after
            // the loop.
            string valueName = string.Empty;
            string registryKey = "Volatile Environment";
            try
            {
                // Enumerate each subkey(user id)
                using (RegistryKey volatileEnv = Registry.CurrentUser.OpenSubKey(registryKey))
                {

                    if (volatileEnv != null)
                    {
                        // Each subkey under HKCU\Volatile Environment is read for its own TEMP and
                        // TMP values. With no subkeys, the loop body never runs.
                        string[] volatileEnvNames = volatileEnv.GetSubKeyNames();
                        string tempPath = string.Empty;

                        foreach (string registryName in volatileEnvNames)
                        {
                            // Path.Combine joins with a backslash, which is also the registry path
                            // separator, e.g. "Volatile Environment\1".
                            string registryPath = Path.Combine(registryKey, registryName);

                            try
                            {
                                valueName = "TEMP";
                                // TEMP and TMP each have their own try, so a missing or failing
                                // TEMP value still lets TMP be tried. Directory.Exists returns
                                // false for a null or empty path, so an absent value is simply
                                // skipped.
                                tempPath = RegistryUtil.RegGetValue(Registry.CurrentUser, registryPath, valueName);

                                if (Directory.Exists(tempPath))
                                {
                                    File.Create(Path.Combine(tempPath, flagFileName)).Close();
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteToErrorLog(e.Message);
                            }
                            try
                            {
                                valueName = "TMP";
                                tempPath = RegistryUtil.RegGetValue(Registry.CurrentUser, registryPath, valueName);
                                if (Directory.Exists(tempPath))
                                {
                                    File.Create(Path.Combine(tempPath, flagFileName)).Close();
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.WriteToErrorLog(e.Message);
                            }
                        }
                    }
                }
                // The HKCU\Environment TEMP lookup sits inside the outer try and has its own
                // catch. The TMP lookup below is outside it, so either one runs even when the
                // other fails.
                try
                {
                    registryKey = "Environment";
                    valueName = "TEMP";
                    string tmpAsTemp = RegistryUtil.RegGetValue(Registry.CurrentUser, registryKey, valueName);
                    if (Directory.Exists(tmpAsTemp))
                    {
                        File.Create(Path.Combine(tmpAsTemp, flagFileName)).Close();
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToErrorLog(e.Message);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }

            try
            {
                registryKey = "Environment";
                valueName = "TMP";
                string tmpAsTemp = RegistryUtil.RegGetValue(Registry.CurrentUser, registryKey, valueName);
                if (Directory.Exists(tmpAsTemp))
                {
                    File.Create(Path.Combine(tmpAsTemp, flagFileName)).Close();
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }

        /// <summary>
        /// Removes icop.tmp from the same locations that CreateFlagFile writes to. File.Delete does
        /// not throw when the file is absent, so running it twice, or without a prior create, logs
        /// no error for missing files.
        /// </summary>
        public static void DeleteFlagFile()
        {
            string flagFileName = "icop.tmp";

            string temp = Environment.GetEnvironmentVariable("TEMP");
            if (temp == null)
                temp = Environment.GetEnvironmentVariable("TMP");

            // As in CreateFlagFile, this is outside every try, so an unset WinDir makes the method
            // throw before anything is deleted.
            string windir = Path.Combine(Environment.GetEnvironmentVariable("WinDir"), "Temp");            

            try
            {
                try
                {
                    // This line has no existence check. A null temp makes Path.Combine throw, and
                    // that exception is caught and logged, after which the remaining locations are
                    // still tried.
                    File.Delete(Path.Combine(temp, flagFileName)); 
                }
                catch (Exception e)
                {
                    Logger.WriteToErrorLog(e.Message);
                }

                try
                {
                    if (Directory.Exists(windir))
                        File.Delete(Path.Combine(windir, flagFileName)); 

                }
                catch (Exception e)
                {
                    Logger.WriteToErrorLog(e.Message);
                }

                string localTemp;
                try
                {
                    localTemp = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Temp");
                    if (Directory.Exists(localTemp))
                        File.Delete(Path.Combine(localTemp, flagFileName));
                    }
                    catch (Exception e)
                {
                    Logger.WriteToErrorLog(e.Message);
                }

                string registryKey = "Volatile Environment";
                string valueName = string.Empty;
                // This volatile-environment pass matches the one in CreateFlagFile. Each value is
                // checked with Directory.Exists before the delete.
                try
                {
                    // Enumerate each subkey(user id)
                    using (RegistryKey volatileEnv = Registry.CurrentUser.OpenSubKey(registryKey))
                    {
                        if (volatileEnv != null)
                        {
                            string[] volatileEnvNames = volatileEnv.GetSubKeyNames();
                            string tempPath = string.Empty;

                            foreach (string registryName in volatileEnvNames)
                            {
                                string registryPath = Path.Combine(registryKey, registryName);

                                try
                                {
                                    valueName = "TEMP";
                                    tempPath = RegistryUtil.RegGetValue(Registry.CurrentUser, registryPath, valueName);

                                    if (Directory.Exists(tempPath))
                                        File.Delete(Path.Combine(tempPath, flagFileName));

                                }
                                catch (Exception e)
                                {
                                    Logger.WriteToErrorLog(e.Message);
                                }
                                try
                                {
                                    valueName = "TMP";
                                    tempPath = RegistryUtil.RegGetValue(Registry.CurrentUser, registryPath, valueName);
                                    if (Directory.Exists(tempPath))
                                        File.Delete(Path.Combine(tempPath, flagFileName));

                                }
                                catch (Exception e)
                                {
                                    Logger.WriteToErrorLog(e.Message);
                                }
                            }                            
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToErrorLog(e.Message);
                }

                // The nesting here is the reverse of CreateFlagFile. The TMP lookup is inside the
                // TEMP try, so an exception while handling TEMP skips the TMP value.
                try
                {
                    registryKey = "Environment";
                    valueName = "TEMP";
                    string tmpAsTemp = RegistryUtil.RegGetValue(Registry.CurrentUser, registryKey, valueName);
                    if (Directory.Exists(tmpAsTemp))
                        File.Delete(Path.Combine(tmpAsTemp, flagFileName));

                    try
                    {
                        registryKey = "Environment";
                        valueName = "TMP";
                        tmpAsTemp = RegistryUtil.RegGetValue(Registry.CurrentUser, registryKey, valueName);
                        if (Directory.Exists(tmpAsTemp))
                            File.Delete(Path.Combine(tmpAsTemp, flagFileName));

                    }
                    catch (Exception e)
                    {
                        Logger.WriteToErrorLog(e.Message);
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToErrorLog(e.Message);
                }               

            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }


        /// <summary>
        /// Opens all three logs. icop.log and the error log are truncated each run by
        /// FileMode.Create, while TalrelorICS.log is appended and so keeps every session. Each open
        /// has its own try, so one failure leaves the others usable; a failed open leaves its field
        /// null.
        /// </summary>
        public static void OpenLogFile()
        {
            // create a writer and open the file
            string temp = Environment.GetEnvironmentVariable("TEMP");
            if (!String.IsNullOrEmpty(temp))
            {
                string LogPath = Path.Combine(temp, "icop.log");
                try
                {
                    // FileMode.Create empties icop.log, so it only holds the current session.
                    log = new FileStream(LogPath, FileMode.Create, FileAccess.ReadWrite);
                    tw = new StreamWriter(log);
                }
                catch (Exception)
                {
                }
            }

            // If WinDir is unset, neither WinDir log opens. WriteToLog then still writes icop.log,
            // and its write to tw2 throws and is discarded.
            string windir = Environment.GetEnvironmentVariable("WinDir");
            if (!String.IsNullOrEmpty(windir))
            {
                try
                {
                    string LogPath = Path.Combine(windir, "TalrelorICS.log");
                    // FileMode.Append only allows FileAccess.Write. Asking for ReadWrite with
                    // Append would throw.
                    log2 = new FileStream(LogPath, FileMode.Append, FileAccess.Write);
                    tw2 = new StreamWriter(log2);
                }
                catch (Exception)
                {
                }

                try
                {
                    string LogPath = Path.Combine(windir, "TalrelorICSError.log");
                    errorLog = new FileStream(LogPath, FileMode.Create, FileAccess.Write);
                    errorTw = new StreamWriter(errorLog);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Opens only the session logs, not the error log. After this alone, WriteToErrorLog writes
        /// nothing, because its null-writer exception is discarded. It pairs with CloseLogFileEx,
        /// which also leaves the error log untouched.
        /// </summary>
        public static void OpenLogFileEx()
        {
            // create a writer and open the file
            string temp = Environment.GetEnvironmentVariable("TEMP");
            string windir = Environment.GetEnvironmentVariable("WinDir");

            if (!String.IsNullOrEmpty(windir))
            {
                string LogPath = Path.Combine(windir, "TalrelorICS.log");
                try
                {
                    log2 = new FileStream(LogPath, FileMode.Append, FileAccess.Write);
                    tw2 = new StreamWriter(log2);
                }
                catch (Exception)
                {
                }
            }

            if (!String.IsNullOrEmpty(temp))
            {
                string LogPath = Path.Combine(temp, "icop.log");
                try
                {
                    log = new FileStream(LogPath, FileMode.Create, FileAccess.ReadWrite);
                    tw = new StreamWriter(log);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// tw is written before tw2 inside one try, so an exception from the TEMP log also skips
        /// the WinDir log; a TEMP log that did not open is passed over. Every exception is
        /// discarded.
        /// </summary>
        public static void WriteToLog(string msg)
        {
            try
            {
                if (tw != null)
                {
                    tw.WriteLine(msg);
                    tw.Flush();
                }

                tw2.WriteLine(msg);
                tw2.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as the one-argument overload. When format is true, it adds the timestamp from
        /// FormatMessage first. It takes no lock.
        /// </summary>
        public static void WriteToLog(string msg, bool format)
        {
            try
            {
                if (format)
                    msg = FormatMessage(msg);

                if (tw != null)
                {
                    tw.WriteLine(msg);
                    tw.Flush();
                }

                tw2.WriteLine(msg);
                tw2.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Synchronized on a static method locks on the Logger type. Calls to this overload and to
        /// WriteToErrorLog do not overlap each other, but the other two overloads take no lock and
        /// can still interleave with them.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteToLog(string msg, bool format, bool heading)
        {
            try
            {
                if (format)
                    msg = FormatMessage(msg);

                // The heading prefix goes on after the timestamp, giving e.g. "\t******* DM
                // [02:05:09:042 PM]: text".
                if (heading)
                    msg = string.Format("\t******* {0}", msg);

                if (tw != null)
                {
                    tw.WriteLine(msg);
                    tw.Flush();
                }

                tw2.WriteLine(msg);
                tw2.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Call after the last write; later writes throw and are dropped. Each writer is closed
        /// before its stream; a log that did not open is passed over.
        /// </summary>
        public static void CloseLogFile()
        {
            try
            {
                // Everything is in one try, so an exception while closing one log leaves the logs
                // after it open. A null errorTw throws at the last step, after the other logs are
                // already closed.
                if (tw != null)
                {
                    tw.Close();
                    log.Close();
                }

                if (tw2 != null)
                {
                    tw2.Close();
                    log2.Close();
                }

                errorTw.Close();
                errorLog.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the two session logs and leaves the error log open. A null tw2 throws here, and
        /// that exception is discarded.
        /// </summary>
        public static void CloseLogFileEx()
        {
            try
            {
                if (tw != null)
                {
                    tw.Close();
                    log.Close();
                }

                tw2.Close();
                log2.Close();
            }
            catch (Exception)
            {
            }
        }

        // start Empower logging 
        public static string FormatMessage(string message)
        {
            // A 12-hour clock with milliseconds. For example, 2:05:09.042 in the afternoon formats
            // as "DM [02:05:09:042 PM]: message". The tt designator follows the current culture.
            const string format = "hh:mm:ss:fff tt";
            DateTime now = DateTime.Now;
            return string.Format("DM [{0}]: {1}", now.ToString(format), message);
        }

        /// <summary>
        /// Unlike the session logs, WinDir\empower.log is opened, appended to and closed on every
        /// call, so it holds no handle between writes. It is written in the system's default ANSI
        /// code page. The IsEmpower check reads the registry on each call and makes this a no-op
        /// when the lab application is not installed.
        /// </summary>
        public static void WriteToEmpowerLog(string msg, bool format = false)
        {
            if (Utilities.IsEmpower == false)
                return;

            var file = "empower.log";
            string windir = Environment.GetEnvironmentVariable("WinDir");

            try
            {
                using (FileStream log = new FileStream(Path.Combine(windir, file), FileMode.Append, FileAccess.Write))
                {
                    TextWriter tw = new StreamWriter(log, System.Text.Encoding.Default);
                    var message = msg;
                    if (format)
                        message = FormatMessage(msg);

                    tw.WriteLine(message);
                    tw.Flush();
                    // Closing the writer also closes its stream. The using block then disposes the
                    // stream a second time, which FileStream permits.
                    tw.Close();
                    log.Close();
                }
            }
            catch (Exception)
            {
            }
        }
        // end Empower logging

        public static void WriteHeader(bool action)
        {
            const string format = "yyyy/MM/dd hh:mm:ss tt";
            DateTime now = DateTime.Now;
            // LoggingStarted is a format resource that takes the timestamp as {0} and the
            // executing assembly's version as {1}.
            string message = string.Format(Properties.Resources.LoggingStarted, now.ToString(format), System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            Logger.WriteToLog(message, false);
            // The machine name is written whether or not action is set. The remaining details
            // appear only when it is true.
            Logger.WriteToLog("\t******* Machine Name: " + Environment.MachineName);

            if (action)
            {
                string osName = SystemInfo.GetOSName();
                string osSp = SystemInfo.GetOSSP();
                string osArch = "32-bit Edition";
                if (SystemInfo.Is64BitOperatingSystem)
                    osArch = "64-bit Edition";

                string osInformation = string.Format("{0} {1}", osName, osSp);
                Logger.WriteToLog("\t******* Windows Edition: " + osInformation);
                Logger.WriteToLog("\t******* OS Architecture: " + osArch);

                Logger.WriteToLog("\t******* User Name: " + Environment.UserName);
                Logger.WriteToLog("\t******* Domain Name: " + Environment.UserDomainName);
                Logger.WriteToLog("\t******* Processor: " + SystemInfo.GetProcessorName());
                Logger.WriteToLog("\t******* Processor Speed: " + SystemInfo.GetProcessorSpeed());

                // If GetMemorySize returns a number, N prints it with group separators and two
                // decimals. For example, 1234.5 becomes "1,234.50 GB" in an en-US culture.
                string memory = string.Format("{0:N} {1:S}", SystemInfo.GetMemorySize(), "GB");
                Logger.WriteToLog("\t******* Total Physical Memory: " + memory);

                Logger.WriteToLog(string.Format("\t******* {0}: {1}", Properties.Resources.Action, Properties.Resources.Install));
            }              
        }

        /// <summary>
        /// The empower flag comes from the caller, and WriteToEmpowerLog also checks IsEmpower. The
        /// footer reaches empower.log only when both are true.
        /// </summary>
        public static void WriteFooter(bool empower)
        {
            string message = string.Empty;

            const string format = "yyyy/MM/dd hh:mm:ss tt";
            DateTime now = DateTime.Now;
            message = string.Format(Properties.Resources.LoggingStopped, now.ToString(format));

            // LoggingStopped is a format resource that takes only the timestamp.
            Logger.WriteToLog(message, false);
            // The blank line separates sessions in the appended TalrelorICS.log.
            Logger.WriteToLog("", false);

            if (empower)
            {
                Logger.WriteToEmpowerLog(message, false);
                Logger.WriteToEmpowerLog("", false);
            }
        }

        /// <summary>
        /// The source is created in the Application log the first time. Checking or creating a
        /// source needs rights a standard user may lack, and any exception from these calls reaches
        /// the caller because nothing here catches it.
        /// </summary>
        public static void EventLogWriteEntry(string msg, EventLogEntryType level, int eventID)
        {
            string source = "Talrelor ICS Deployment Manager";
            string sLog = "Application";

            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, sLog);

            EventLog.WriteEntry(source, msg, level, eventID);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteToErrorLog(string msg)
        {
            try
            {
                // Entries carry month/day/two-digit-year and a 12-hour time with no AM/PM marker.
                // The error log is emptied each time OpenLogFile runs.
                const string format = "MM/dd/yy, hh:mm:ss";
                DateTime now = DateTime.Now;
                string message = string.Format("[{0}] ICS DM: {1}", now.ToString(format), msg);
                // A null errorTw, meaning the error log never opened, throws here and the message
                // is dropped.
                errorTw.WriteLine(message);
                errorTw.Flush();

            }
            catch (Exception)
            {
            }
        }

        public static void WriteToAllLogs(string msg)
        {
            // Always timestamped. The Empower log gets the same timestamped line only when the lab
            // application is installed.
            Logger.WriteToLog(msg, true);

            if (Utilities.IsEmpower == true)
            {
                Logger.WriteToEmpowerLog(msg, true);
            }
        }

        public static void WriteToAllLogs(string msg, bool format)
        {
            // The caller decides whether both logs get the timestamp.
            Logger.WriteToLog(msg, format);

            if (Utilities.IsEmpower == true)
            {
                Logger.WriteToEmpowerLog(msg, format);
            }
        }

        /// <summary>
        /// Dispose only suppresses finalization. It does not close the static logs, so CloseLogFile
        /// or CloseLogFileEx is still required.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
                GC.SuppressFinalize(this);
        }
    }
}
