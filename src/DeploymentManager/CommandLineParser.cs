/*
 * Turns the launcher's arguments into a DMCommandLineParameters value passed by ref. Each
 * non-empty argument is tested, ignoring case, against the /L-, /R, /I, /U and /S prefixes, and a
 * match sets the language letter or a flag. A final step lets install override remove.
 */
using System;
using System.Globalization;

namespace Talrelor.DeploymentManager
{
	// This internal class is to parse the command line
	//syntax DMLauncher.exe /L-language
	internal class CommandLineParser
	{
		private enum ArgumentType
		{
			Language, UnInitialized, RemoveAll, InstallAll, Silent
		};

		public CommandLineParser()
		{
		}

		public static void ParseCommandLine(string[] arguments, ref DMCommandLineParameters parameters)
		{
			parameters.Language = "";
			foreach (string arg in arguments)
			{
				if (arg != string.Empty)
				{
				    if (arg.ToUpper().StartsWith("/L-", true, CultureInfo.InvariantCulture))
					{
						// For /L-en, only the first letter is kept, so Language becomes "e". A
						// bare /L- leaves it empty, and a later /L- overwrites an earlier one.
						parameters.Language= arg.Substring(3);
						if (parameters.Language != "")
						{
							parameters.Language = parameters.Language[0].ToString();
						}
					}
					if (arg.ToUpper().StartsWith("/R", true, CultureInfo.InvariantCulture))
					{
					    parameters.RemoveAll = true;
					}
					if (arg.ToUpper().StartsWith("/I", true, CultureInfo.InvariantCulture))
					{
					    parameters.InstallAll = true;
					}
					if (arg.ToUpper().StartsWith("/U", true, CultureInfo.InvariantCulture))
					{
					    parameters.UpgradeAll = true;
					}
                    if (arg.ToUpper().StartsWith("/S", true, CultureInfo.InvariantCulture))
                    {
                        parameters.Silent = true;
                    }
				}
			}
            // With both /R and /I, 1 > 1 is false, so RemoveAll is cleared and install wins. With
            // /R alone, 1 > 0 keeps it.
            parameters.RemoveAll = Convert.ToInt32(parameters.RemoveAll) > Convert.ToInt32(parameters.InstallAll);
		}
	}
}
