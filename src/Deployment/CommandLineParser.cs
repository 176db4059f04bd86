/*
 * Reads DM.exe switches into the caller's DMCommandLineParameters, which arrive by ref so every
 * write lands in the caller's copy. Each argument sets one field or one of three local flags; once
 * all arguments are read, the flags pick the Operation. Parsing never stops early, so a bad switch
 * is only reported through InvalidExit and LastErrorMessage.
 */
using System;
using System.Globalization;

namespace Talrelor.Deployment
{
    // This internal class is to parse the command line
    //syntax DM.exe [/L-language] [/S] [/I] [/U] [/R] [/RESTART] [/LOG-folder] [/MSILOG] [/SCANONLY] [/?]
    internal class CommandLineParser
    {
        public static void ParseCommandLine(string[] arguments, ref DMCommandLineParameters parameters)
        {
            bool installAll = false;
            bool upgradeAll = false;
            bool removeAll = false;

            // Only Language is reset here; the other fields keep whatever the caller's struct
            // already held.
            parameters.Language = "";
            foreach (string arg in arguments)
            {
                // Empty arguments are skipped rather than reported as invalid.
                if (arg != string.Empty)
                {
                    // The whole-word switches are tested first, as /SCANONLY and /RESTART also
                    // start with the /S and /R prefixes.
                    if (string.Equals(arg, "/SCANONLY", StringComparison.OrdinalIgnoreCase))
                    {
                        parameters.ScanOnly = true;
                    }
                    else if (string.Equals(arg, "/RESTART", StringComparison.OrdinalIgnoreCase))
                    {
                        parameters.Restart = true;
                    }
                    else if (string.Equals(arg, "/MSILOG", StringComparison.OrdinalIgnoreCase))
                    {
                        parameters.MsiLogging = true;
                    }
                    else if (arg == "/?")
                    {
                        parameters.DisplayHelp = true;
                    }
                    // "/LOG-" with no folder is not accepted.
                    else if (arg.StartsWith("/LOG-", true, CultureInfo.InvariantCulture) && arg.Length > 5)
                    {
                        parameters.LogFileNetworkLocation = arg.Substring(5);
                    }
                    else if (arg.StartsWith("/L-", true, CultureInfo.InvariantCulture))
                    {
                        parameters.Language = arg.Substring(3);
                        if (parameters.Language != "")
                        {
                            // Only the first character is kept, so "/L-ENU" gives "E"; a bare
                            // "/L-" leaves Language empty.
                            parameters.Language = parameters.Language[0].ToString();
                        }
                    }
                    else if (arg.StartsWith("/R", true, CultureInfo.InvariantCulture))
                    {
                        // These are prefix tests, so any argument starting with /R (other than the
                        // exact /RESTART above) counts as remove; the same holds for /I, /U and
                        // /S.
                        removeAll = true;
                    }
                    else if (arg.StartsWith("/I", true, CultureInfo.InvariantCulture))
                    {
                        installAll = true;
                    }
                    else if (arg.StartsWith("/U", true, CultureInfo.InvariantCulture))
                    {
                        upgradeAll = true;
                    }
                    else if (arg.StartsWith("/S", true, CultureInfo.InvariantCulture))
                    {
                        parameters.Silent = true;
                    }
                    else
                    {
                        parameters.InvalidExit = true;
                        // Parsing goes on after a bad argument, so with several bad ones only the
                        // last is named here.
                        parameters.LastErrorMessage = string.Format("Invalid command line argument: {0}", arg);
                    }
                }
            }

            // Install and upgrade override remove: /R counts only on its own.
            if (installAll && upgradeAll)
            {
                // For example, "/I /U /R" gives InstallAndUpgradeAll and "/R /S" gives Remove.
                parameters.Operation = ACTION.InstallAndUpgradeAll;
            }
            else if (installAll)
            {
                parameters.Operation = ACTION.InstallAll;
            }
            else if (upgradeAll)
            {
                parameters.Operation = ACTION.UpgradeAll;
            }
            else if (removeAll)
            {
                // With none of /I, /U or /R, Operation is left as it was; in a fresh struct that
                // is Install, the first enum member.
                parameters.Operation = ACTION.Remove;
            }
        }
    }
}
