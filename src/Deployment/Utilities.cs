using System;
using System.ComponentModel;
using System.Management;
using System.Windows.Threading;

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
        /// With wait false, reading ExitCode throws while the child is still running, so the result
        /// is -1 unless the child has already exited.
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
                if (wait == true)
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
        private void OnPropertyChanged(string p)
        {
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(p));            
        }
    }
}
