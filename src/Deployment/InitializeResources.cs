namespace Talrelor.Deployment
{
    using System;
    using System.Globalization;
    using System.Threading;
    using Microsoft.Win32;


    /// <summary>
    /// This class is used to set the Culture and UICulture of the current thread to be the culture of the running Empower instance.
    /// </summary>
    internal class InitializeResources : IDisposable
    {
        private static string _neutralCulture;
        private static string _culture;

        //
        // *** Do not add a finalizer to this class ***
        //

        /// <summary>
        /// Initializes a new instance of the <see cref="InitializeResources"/> class.
        /// </summary>
        public InitializeResources()
        {
            //
            // *** Do not add any code here ***
            //
        }

        /// <summary>
        /// Sets the culture for the current thread.
        /// </summary>
        public static void SetCulture()
        {
            // The UI culture drives resource lookup and takes the neutral name; the formatting
            // culture is set separately below.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(InitializeResources.NeutralCulture, true);
            // The legacy Chinese names are neutral, so number and date formatting uses the
            // specific "zh-CN" or "zh-TW" instead.
            if (InitializeResources.Culture == "zh-CHS")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-CN");
                return;
            }
            else if (InitializeResources.Culture == "zh-CHT")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-TW");
                return;
            }
            else
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(InitializeResources.Culture, true);
            }
        }        

        /// <summary>
        /// Use this method to set the proper culture for the thread when using XAML Pages.
        /// </summary>
        /// <param name="neutral">neutral</param>
        /// <param name="culture">culture</param>
        public static void SetCulture(string neutral, string culture)
        {
            // Same mapping as the parameterless overload, but with caller-supplied names instead
            // of the cached lookup.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(neutral, true);
            if (culture == "zh-CHS")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-CN");
                return;
            }
            else if (culture == "zh-CHT")
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("zh-TW");
                return;
            }
            else
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(culture, true);
            }            
        }

        private static void GetCulture()
        {
            // The lookup runs once. After the first call _culture is non-null, so later reads
            // return the cached pair.
            if (_culture == null)
            {
                // Defaults are set before anything can fail, so every failure path below still
                // leaves English.
                _neutralCulture = "en";
                _culture        = "en-CA";  // Default culture for English this product is created in English Canada 

                try
                {
                    string languageParam = App.dmParams.Language ?? string.Empty;
                    // The language parameter wins. "E" returns true and keeps English without
                    // reading the registry. An empty or unknown code returns false and falls back
                    // to the installed lab software.
                    if (!ApplyLanguageCode(languageParam))
                    {
                        string empowerVersion = string.Empty;
                        if (Utilities.IsEmpowerInstalled(ref empowerVersion))
                        {
                            // Determine culture based on the installed instance of Empower
                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Talrelor\Empower", false))
                            {
                                if (key != null)
                                {
                                    string setupVersion = (string)key.GetValue("SetupVersion");
                                    // The installed lab software's SetupVersion suffix picks the
                                    // language: a value ending in "-K" gives ko/ko-KR. Any other
                                    // suffix keeps en-CA. A missing value is null, so ToUpper
                                    // throws into the catch below, which also keeps the defaults.
                                    if (setupVersion.ToUpper().EndsWith("-J"))
                                    {
                                        ApplyLanguageCode("J");
                                    }
                                    else if (setupVersion.ToUpper().EndsWith("-K"))
                                    {
                                        ApplyLanguageCode("K");
                                    }
                                    else if (setupVersion.ToUpper().EndsWith("-C"))
                                    {
                                        ApplyLanguageCode("C");
                                    }
                                    else if (setupVersion.ToUpper().EndsWith("-X"))
                                    {
                                        ApplyLanguageCode("X");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // unable to determine the Culture
                    Logger.WriteToAllLogs("GetCulture");
                }
            }
        }

        private static bool ApplyLanguageCode( string code )
        {
            // Codes match in any case. Each known code sets both fields together so the neutral
            // and specific names stay paired.
            switch (code.ToUpper())
            {
                case "E":
                    return true; // *** Use the default culture ***
                case "J":
                    _neutralCulture = "ja";
                    _culture = "ja-JP";
                    return true;
                case "K":
                    _neutralCulture = "ko";
                    _culture = "ko-KR";
                    return true;
                // Both fields get the neutral "zh-CHS"; SetCulture swaps in "zh-CN" for the
                // formatting culture.
                case "C":
                    _neutralCulture = "zh-CHS";
                    _culture = "zh-CHS";
                    return true;
                // "X" selects US English for both values, unlike the en-CA default that "E" keeps.
                case "X":
                    _neutralCulture = "en-US";
                    _culture = "en-US";
                    return true;
            }
            // False tells GetCulture to try the registry instead.
            return false;
        }

        /// <summary>
        /// Returns the Neutral culture, "en", "ja", "ko", "zh-CHS" or "en-US"
        /// </summary>
        public static string NeutralCulture
        {
            get
            {
                GetCulture();
                return _neutralCulture;
            }
        }

        /// <summary>
        /// Returns the Culture, "en-CA", "ja-JP", "ko-KR", "zh-CHS" or "en-US"
        /// </summary>
        public static string Culture
        {
            get
            {
                GetCulture();
                return _culture;
            }
        }

        /// <summary>
        /// Disposes of the <see cref="InitializeResources"/> object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
