using System;
using System.Diagnostics;

namespace Talrelor.DeploymentManager {
    /// <summary>
    /// ProcessUtil is a helper class to do processes wait/exit,
    /// and etc. 
    /// </summary>
    internal class ProcessUtil {


        #region Constructors and Destructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public ProcessUtil() {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Create a Process and capture the return value.
        /// </summary>
        /// <param name="fileName">File name and/or full path.</param>
        /// <param name="arguments">Optional command line arguments.</param>
        /// <returns>
        /// The return value is the exit code of the spawned process.
        /// If the return value is -1, the process fails to execute.
        /// </returns>
        public static int CreateProcess(string fileName, string arguments) {
            // A process that itself exits with -1 cannot be told apart from a failure to start.
            int retVal = 0;
            try {
                Process p = new Process();
                p.StartInfo.FileName = fileName;
                p.StartInfo.Arguments = arguments;
                // Redirecting output requires UseShellExecute false, so fileName must be an
                // executable; documents and packages are not opened through file association.
                p.StartInfo.UseShellExecute = false;

                //Redirect Standard Output and StandardError
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;

                p.Start();
                // The redirected output is read as it comes, so a child that writes more than
                // the pipe holds does not block on it.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();

                retVal = p.ExitCode;
                p.Close();
            }
            catch (SystemException) {
                retVal = -1;
            }
            return retVal;
        }

        //Overloaded Method to create a processs and wait till exits.
        public static int CreateProcess(string fileName, string arguments, bool wait) {
            int retVal = 0;
            try {
                Process p = new Process();
                p.StartInfo.FileName = fileName;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;

                //Redirect Standard Output and StandardError
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;

                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                if (true == wait) {
                    p.WaitForExit();
                }

                // Without waiting there is no exit code yet; a started process counts as success.
                retVal = wait ? p.ExitCode : 0;
                p.Close();
            }
            catch (SystemException) {
                retVal = -1;
            }
            return retVal;
        }

        #endregion
    }
}
