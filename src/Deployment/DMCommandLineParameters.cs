namespace Talrelor.Deployment
{
    /// <summary>
    /// The switches found on the command line; CommandLineParser sets the fields directly. A value
    /// type, so App.dmParams holds the defaults when DM.exe starts with no arguments.
    /// </summary>
    public struct DMCommandLineParameters
    {
        public string Language;
        public bool Silent;
        public bool ScanOnly;
        public bool MsiLogging;
        public bool DisplayHelp;
        public string LogFileNetworkLocation;
        public bool Restart;
        public ACTION Operation;
        public bool InvalidExit;
        public string LastErrorMessage;
    }
}
