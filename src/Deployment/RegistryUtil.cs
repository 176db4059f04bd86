using System;
using Microsoft.Win32;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Static string access to the registry. Key paths without a hive are relative to
    /// HKEY_LOCAL_MACHINE; a hive given as text is "HKLM" or "HKCU". Readers return "" for a
    /// missing key or value, never null.
    /// </summary>
    public static class RegistryUtil
    {
        public static string RegGetValue(RegistryKey root, string subKey, string valueName)
        {
            string result = string.Empty;

            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                // Non-string values come back through ToString, so a DWORD 5 gives "5".
                if (key != null && key.GetValue(valueName) != null)
                {
                    result = key.GetValue(valueName).ToString();
                }
            }

            return result;
        }

        public static string RegGetValue(string subKey, string valueName)
        {
            return RegGetValue(Registry.LocalMachine, subKey, valueName);
        }

        /// <summary>
        /// Writes a string value, creating the key when it is missing.
        /// </summary>
        public static void RegSetValue(string subKey, string valueName, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Drops every entry equal to value (ignoring case, as service names do) from a multi-string
        /// value such as a service's DependOnService. Other entries keep their order; a missing key
        /// or value is left alone.
        /// </summary>
        public static void RegDbRemoveValueFromMultiString(string subKey, string valueName, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, true))
            {
                string[] entries = (key != null) ? key.GetValue(valueName) as string[] : null;

                if (entries == null)
                {
                    return;
                }

                string[] kept = Array.FindAll(entries, entry => string.Compare(entry, value, StringComparison.OrdinalIgnoreCase) != 0);

                if (kept.Length != entries.Length)
                {
                    key.SetValue(valueName, kept, RegistryValueKind.MultiString);
                }
            }
        }

        public static bool RegKeyExist(string subKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Looks in the 64-bit view, which a 32-bit process on a 64-bit Windows does not see by
        /// default.
        /// </summary>
        public static bool RegKeyExists64(string subKey)
        {
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hive.OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Deletes the key and everything under it; a missing key is no error.
        /// </summary>
        public static void RegDeleteSubKeyTree(string hive, string subKey)
        {
            RegDeleteSubKeyTree(hive, subKey, false);
        }

        /// <summary>
        /// As above, in the 64-bit view when is64Bit is true.
        /// </summary>
        public static void RegDeleteSubKeyTree(string hive, string subKey, bool is64Bit)
        {
            using (RegistryKey root = OpenHive(hive, is64Bit))
            {
                root.DeleteSubKeyTree(subKey, false);
            }
        }

        public static void RegDeleteValue(string hive, string subKey, string valueName, bool is64Bit)
        {
            using (RegistryKey root = OpenHive(hive, is64Bit))
            using (RegistryKey key = root.OpenSubKey(subKey, true))
            {
                if (key != null)
                {
                    key.DeleteValue(valueName, false);
                }
            }
        }

        /// <summary>
        /// "HKCU" opens HKEY_CURRENT_USER; anything else HKEY_LOCAL_MACHINE.
        /// </summary>
        private static RegistryKey OpenHive(string hive, bool is64Bit)
        {
            RegistryHive root = (string.Compare(hive, "HKCU", StringComparison.OrdinalIgnoreCase) == 0) ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            return RegistryKey.OpenBaseKey(root, is64Bit ? RegistryView.Registry64 : RegistryView.Default);
        }
    }
}
