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
                Process process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                // Redirecting output requires UseShellExecute false, so fileName must be an
                // executable; documents and packages are not opened through file association.
                process.StartInfo.UseShellExecute = false;

                //Redirect Standard Output and StandardError
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.Start();
                // The redirected output is read as it comes, so a child that writes more than
                // the pipe holds does not block on it.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                retVal = process.ExitCode;
                process.Close();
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
                Process process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.UseShellExecute = false;

                //Redirect Standard Output and StandardError
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (true == wait) {
                    process.WaitForExit();
                }

                // Without waiting there is no exit code yet; a started process counts as success.
                retVal = wait ? process.ExitCode : 0;
                process.Close();
            }
            catch (SystemException) {
                retVal = -1;
            }
            return retVal;
        }

        #endregion
    }
}
