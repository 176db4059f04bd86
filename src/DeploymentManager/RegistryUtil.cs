using System;
using Microsoft.Win32;

namespace Talrelor.DeploymentManager {
    /// <summary>
    /// RegUtils wraps the native Windows registry library 
    /// for String access. Please note that these wrappers
    /// have limited functionality.
    /// </summary>
    internal class RegistryUtil : IDisposable {

        #region Constructors and Destructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public RegistryUtil() {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks whether sub-key is present in local machine registry key.
        /// </summary>
        /// <param name="key">key of sub-key.</param>
        /// <returns>true if present else false.</returns>
        public static bool RegKeyExist(string key) {
            bool retVal = false;
            try {
                // Opens read-only under HKLM; key is a path relative to the hive.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key);
                if (regKey != null) {
                    retVal = true;
                    regKey.Close();
                }
                else {
                    retVal = false;
                }
            }
            catch (SystemException e) {
                System.Console.WriteLine(e.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Checks whether sub-key is present in key.
        /// </summary>
        /// <param name="HK">Local Machine or Current User.</param>
        /// <param name="key">key of sub-key.</param>
        /// <returns>true if present else false.</returns>
        public static bool RegKeyExist(string HK, string key) {
            bool retVal = false;
            RegistryKey regKey = null;

            try {
                // HK must be exactly "HKLM" or "HKCU", with that case; any other value returns
                // false.
                if (HK == "HKLM")
                    regKey = Registry.LocalMachine.OpenSubKey(key);
                if (HK == "HKCU")
                    regKey = Registry.CurrentUser.OpenSubKey(key);

                if (regKey != null) {
                    retVal = true;
                    regKey.Close();
                }
                else {
                    retVal = false;
                }
            }
            catch (SystemException e) {
                System.Console.WriteLine(e.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Get a Value.
        /// </summary>
        /// <param name="root">root path.</param>
        /// <param name="sub">registry value name.</param>
        /// <returns>value of Key</returns>
        public static string RegGetValue(string root, string sub) {
            // Returns "" for a missing key, a missing value or an error, never null. Non-string
            // values come back through ToString, for example a DWORD 5 gives "5".
            string result = "";

            try {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(root);
                if (null != regKey) {
                    if (regKey.GetValue(sub) != null) {
                        result = regKey.GetValue(sub).ToString();
                    }
                    regKey.Close();
                }
            }
            catch (SystemException e) {
                System.Console.WriteLine(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Gets the subkey names from the root subkey.
        /// </summary>
        /// <param name="root">subkey from which to get the other subkeys.</param>
        /// <returns>Array of subkey strings.</returns>
        public static string[] RegGetSubKeyNames(string root) {
            // There is no catch here: a missing key leaves regKey null, and the exception reaches the
            // caller.
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(root)) {
                return regKey.GetSubKeyNames();
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// The class holds no native state, so disposing only suppresses finalization.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposing) {
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
