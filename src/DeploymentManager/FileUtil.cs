/*
 * Manages two files in the TEMP folder: an empty marker created at start-up and deleted at exit to
 * show a run is in progress, and a log opened in Create mode, so each run truncates the previous
 * log. The log stream and writer live in static fields shared by OpenLogFile, WriteToLog and
 * CloseLogFile, which are meant to be called in that order. Failures are swallowed, so writes
 * before opening or after closing are dropped without notice.
 */
using System;
using System.IO;

namespace Talrelor.DeploymentManager
{
    class FileUtil:IDisposable
    {
        private static FileStream log;
        private static TextWriter tw;

        public FileUtil()
        {
        }

		//
		// creation of a Lock file
        // Create a file is DM is running.  DM will delete the file when finished
		//
		public static void CreateFlagFile()
		{
            string lockFile = "icop.tmp"; // name of the lock file
            string temp = System.Environment.GetEnvironmentVariable("TEMP");
            // Falls back to TMP only when TEMP is unset. If both are unset, Path.Combine throws
            // ArgumentNullException, which the catch swallows.
            if (temp == null)
            {
                temp = System.Environment.GetEnvironmentVariable("TMP");
            }
            try
            {
                File.Create(System.IO.Path.Combine(temp, lockFile)).Close();
            }
            catch (Exception)
            {
            }
		}

		//
		// Deletion of a Lock file
		//
        public static void DeleteFlagFile()
        {
            // Uses the same name and folder lookup as CreateFlagFile, and both must match for the
            // marker to be removed.
            string lockFile = "icop.tmp"; // name of the lock file
            string temp = System.Environment.GetEnvironmentVariable("TEMP");
            if (temp == null)
            {
                temp = System.Environment.GetEnvironmentVariable("TMP");
            }
            try
            {
                File.Delete(System.IO.Path.Combine(temp, lockFile));
            }
            catch (Exception)
            {
            }
        }

        public static void OpenLogFile()
        {
            string logFile = "icop.log";
            string temp = System.Environment.GetEnvironmentVariable("TEMP");

            try
            {
                log = new FileStream(System.IO.Path.Combine(temp, logFile), FileMode.Create, FileAccess.ReadWrite);
                tw = new StreamWriter(log);
            }
            catch (IOException)
            {
            }
        }

        public static void WriteToLog(string msg)
        {
            try
            {
                tw.WriteLine(msg);
            }
            catch (Exception)
            {
            }
        }

        public static void CloseLogFile()
        {
            try
            {
                tw.Close();
                log.Close();
            }
            // Exception, as in WriteToLog: tw is null when the log never opened.
            catch (Exception)
            {
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only suppresses finalization; the static log handles are untouched, so CloseLogFile is
        /// still needed.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
