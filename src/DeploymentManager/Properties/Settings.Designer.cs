using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Talrelor.DeploymentManager.Properties
{
    [CompilerGenerated]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));
        public static Settings Default
        {
            get 
            {
                return defaultInstance;
            }
        }
    }
}
