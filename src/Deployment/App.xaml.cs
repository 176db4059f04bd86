/*
 * On startup, stores the command-line arguments and parses them into the shared dmParams; when
 * none are given it only sets ValidCommandLineArgs to false.
 */
using System.Windows;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static bool ValidCommandLineArgs;
        public static DMCommandLineParameters dmParams;
        public static string[] Args;
        
        private void app_Startup(object sender, StartupEventArgs e) {
            if(e.Args.Length == 0) {
                ValidCommandLineArgs = false;
                return;
            }

            // Args stays null when no arguments were passed.
            Args = e.Args;
            ValidCommandLineArgs = true;
            CommandLineParser.ParseCommandLine(e.Args, ref dmParams);
        }
    }
}
