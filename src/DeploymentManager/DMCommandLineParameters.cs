using System;

namespace Talrelor.DeploymentManager
{
	/// <summary>
	/// The switches found on the command line; CommandLineParser sets the fields directly.
	/// </summary>
	internal struct DMCommandLineParameters
	{
		public string Language;
		public bool RemoveAll;
		public bool InstallAll;
		public bool UpgradeAll;
		public bool Silent;
	}
}
