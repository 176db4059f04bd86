/*
 * Picks the UI and formatting cultures for the current thread. The first read of NeutralCulture or
 * Culture runs GetCulture, which fills two static fields once. It starts from defaults, then uses
 * a language code from the command line, or failing that the suffix of the Empower SetupVersion
 * registry value. SetCulture applies the neutral name to CurrentUICulture and the specific name to
 * CurrentCulture. The two-argument overload skips that lookup and uses the caller's names.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Talrelor.DeploymentManager
{
    /// <summary>
    /// Used to load resource strings according to language (culture).
    /// </summary>
    internal class InitializeResources : IDisposable
    {
        /// <summary>
        /// Shared by every caller; both stay null until GetCulture runs, and a null _culture is
        /// what marks them as not yet loaded.
        /// </summary>
        private static string _neutralCulture = null;
        private static string _culture = null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public InitializeResources()
        {
        }

        /// <summary>
        /// Set the Culture
        /// </summary>
        public static void SetCulture()
        {
            // Reading NeutralCulture runs GetCulture first, so both fields are already filled when
            // Culture is compared just below.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(InitializeResources.NeutralCulture);
            // zh-CHS and zh-CHT are not used directly for formatting; CreateSpecificCulture builds
            // zh-CN or zh-TW for CurrentCulture instead.
            if (Culture == "zh-CHS")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-CN");
            }
            else if (Culture == "zh-CHT")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-TW");
            }
            else
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(InitializeResources.Culture);
            }
        }

        /// <summary>
        /// Set the Culture
        /// </summary>
        public static void SetCulture(string neutral, string culture)
        {
            // No lookup happens here, so a name the CultureInfo constructor does not know throws
            // CultureNotFoundException.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(neutral);
            if (culture == "zh-CHS")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-CN");
            }
            else if (culture == "zh-CHT")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-TW");
            }
            else
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            }
        }

        /// <summary>
        /// Load culture info
        /// </summary>
        private static void GetCulture()
        {
            // _culture is always non-null after this block, so later reads return the stored
            // values without parsing or reading the registry again.
            if (_culture == null)
            {
                // These defaults stay in place when no source matches, for example when no
                // language code is given and SetupVersion has no known suffix.
                _neutralCulture = "en";
                _culture = "en-CA";

                // Retrieve the command line parameters
                DMCommandLineParameters clp = new DMCommandLineParameters();
                CommandLineParser.ParseCommandLine(Environment.GetCommandLineArgs(), ref clp);

                // First see if a language code was passed on the command line
                if (!ApplyLanguageCode(clp.Language))
                {
                    // Otherwise use the language of the installed Empower setup version
                    string empowerFolder = string.Empty;
                    if (Utilities.IsEmpower(ref empowerFolder))
                    {
                        using (Microsoft.Win32.RegistryKey empowerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Talrelor\Empower", false))
                        {
                            // A missing key leaves the en/en-CA defaults.
                            if (empowerKey != null)
                            {
                                // A missing value yields an empty string, which matches no suffix;
                                // a value ending in -K leads to ko/ko-KR.
                                string SetupVersion = (string)empowerKey.GetValue(@"SetupVersion", string.Empty);
                                if (SetupVersion.EndsWith("-J"))
                                {
                                    // Japanese
                                    ApplyLanguageCode("J");
                                }
                                else if (SetupVersion.EndsWith("-K"))
                                {
                                    // Korean
                                    ApplyLanguageCode("K");
                                }
                                else if (SetupVersion.EndsWith("-C"))
                                {
                                    // Chinese
                                    ApplyLanguageCode("C");
                                }
                                else if (SetupVersion.EndsWith("-X"))
                                {
                                    // US English (Standard)
                                    ApplyLanguageCode("X");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Setup neutral and specific culture names
        /// </summary>
        private static bool ApplyLanguageCode(string code)
        {
            // The match ignores case, so "j" selects Japanese. An unrecognised code returns false
            // and changes neither field.
            switch (code.ToUpper())
            {
                // E counts as recognised but changes nothing, so the fields keep whatever they
                // hold, which in GetCulture is en/en-CA.
                case "E":
                    return (true);
                case "J":
                    _neutralCulture = "ja";
                    _culture = "ja-JP";
                    return (true);
                case "K":
                    _neutralCulture = "ko";
                    _culture = "ko-KR";
                    return (true);
                case "C":
                    // Both names are zh-CHS; SetCulture later swaps the formatting culture to
                    // zh-CN.
                    _neutralCulture = "zh-CHS";
                    _culture = "zh-CHS";
                    return (true);
                case "X":   // US English (Standard)
                    // Unlike the en/en-CA defaults, X sets en-US for both the UI and the
                    // formatting culture.
                    _neutralCulture = "en-US";
                    _culture = "en-US";
                    return (true);
                default:
                    break;
            }
            return (false);
        }

        /// <summary>
        /// Get the neutral culture
        /// </summary>
        public static string NeutralCulture
        {
            // Each read calls GetCulture, but only the first call does any work.
            get
            {
                GetCulture();
                return (_neutralCulture);
            }
        }

        /// <summary>
        /// Get the culture
        /// </summary>
        public static string Culture
        {
            get
            {
                GetCulture();
                return (_culture);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Holds no resources, so disposing does nothing.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
