/*
 * Reads, writes, enumerates and deletes registry keys and values through advapi32, with access
 * masks that can carry a WOW64 view bit to pick the 32-bit or 64-bit registry view. Each method
 * opens one key with RegOpenKeyEx, does a single operation on it, and closes the handle in a
 * finally block. A failed open gives null for the readers and -1 for the writers and deleters. The
 * RegistryKey extension methods split the key's name into a hive string and a subkey path, and
 * GetRegHiveFromString turns that hive string into a predefined handle.
 */
using System.Text;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Talrelor.Deployment {

    public static class RegistryWow6432 {

        #region Registry API
        /// <summary>
        /// Access-mask bits passed as samDesired. WOW64_64Key (0x100) and WOW64_32Key (0x200)
        /// choose the registry view, and WOW64_Res is both bits together. Read and Execute are the
        /// same value, 0x20019, which already holds QueryValue (0x1), EnumerateSubKeys (0x8) and
        /// Notify (0x10).
        /// </summary>
        public enum RegSAM {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,

            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,

            AllAccess = 0x000F003F,
        }

        /// <summary>
        /// The predefined root-key handle values of the Windows API, held as unsigned pointers so
        /// they can be passed straight to RegOpenKeyEx.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);

        /// <summary>
        /// No CharSet is given, so strings are marshalled as ANSI. A return of 0 means success, and
        /// every caller here treats any other value as failure.
        /// </summary>
        [DllImport("Advapi32.dll")]
        public static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("Advapi32.dll")]
        public static extern uint RegCloseKey(IntPtr hKey);

        /// <summary>
        /// lpcbData is a size in bytes. On return it holds the number of bytes written.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// This ANSI overload is the one chosen by the calls that pass a literal 0 and a uint type,
        /// and its last argument counts bytes of the ANSI text.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegSetValueEx(IntPtr hKey, String lpValueName, int lpReserved, UInt32 lpType, StringBuilder lpData, UInt32 lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr hKey, string valueName, IntPtr reserved, RegistryValueKind type, StringBuilder data, int rawDataLength);

        /// <summary>
        /// The Unicode overloads take an IntPtr reserved argument and a RegistryValueKind type. The
        /// RegistryValueKind overload of SetRegKeyValue64 uses them to write strings, byte arrays
        /// and DWORDs.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr hKey, string valueName, IntPtr reserved, RegistryValueKind type, string data, int rawDataLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr hKey, string valueName, IntPtr reserved, RegistryValueKind type, byte[] rawData, int rawDataLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr hKey, string valueName, IntPtr reserved, RegistryValueKind type, ref int data, int rawDataLength);

        /// <summary>
        /// Callers pass 0, 0, null and 0 for the last four arguments, so only the value name is
        /// filled in and the type and data are not requested.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint RegEnumValue(IntPtr hKey, uint dwIndex, StringBuilder lpValueName, ref uint lpcValueName,
                                             int lpReserved, uint lpType, StringBuilder lpData, uint lpcbData);

        /// <summary>
        /// Callers pass 0, 0, null and 0 for the last four arguments, so only the subkey name is
        /// returned.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint RegEnumKeyEx(IntPtr hKey, uint dwIndex, StringBuilder lpValueName, ref uint lpcValueName,
                                             int lpReserved, uint lpType, StringBuilder lpData, uint lpcbData);

        /// <summary>
        /// Only the subkey count and the value count are received. The other outputs are passed as
        /// IntPtr.Zero, so they are not requested.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegQueryInfoKey(IntPtr hKey, IntPtr lpClass, IntPtr lpcClass, int lpReserved, ref uint lpcSubKeys,
            IntPtr lpcMaxSubKeyLen, IntPtr lpcMaxClassLen, ref uint lpcValues, IntPtr lpcMaxValueNameLen, IntPtr lpcMaxValueLen,
            IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);

        /// <summary>
        /// Removes only a key that has no subkeys. DeleteRegTree is the one that removes a whole
        /// branch.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteKey(IntPtr hKey, string lpSubKey);

        /// <summary>
        /// Deletes a value in a subkey that is named relative to the open handle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteKeyValue(IntPtr hKey, string lpSubKey, string lpValueName);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteTree(IntPtr hKey, string lpSubKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteValue(IntPtr hKey, string lpValueName);

        /// <summary>
        /// The caller's view bit is ORed with Read. For example, WOW64_64Key gives 0x20019 | 0x100
        /// = 0x20119, and ORing QueryValue then changes nothing. The result is true only when the
        /// open succeeds. A failure code or any exception from the call gives false.
        /// </summary>
        public static bool RegKeyExists64(UIntPtr inHive, string inKeyName, RegSAM in32or64key) {
            IntPtr ikey = IntPtr.Zero;
            in32or64key = RegSAM.Read | in32or64key;

            bool returnValue = true;
            try {
                // The handle is opened only to test whether the key exists. The finally block
                // closes it whenever the open set it.
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int) ((uint) RegSAM.QueryValue | (uint) in32or64key), out ikey);
                if (lResult != 0) {
                    returnValue = false;
                }
            }
            catch {
                returnValue = false;
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// RegistryKey.ToString gives the full name, so "HKEY_LOCAL_MACHINE\Software\X" splits into
        /// the hive "HKEY_LOCAL_MACHINE" and the subkey "Software\X". A name with no backslash
        /// gives IndexOf -1, so the subkey is the whole name.
        /// </summary>
        public static string GetRegValue64(this RegistryKey inKey, string inPropertyName) {
            string keyname = inKey.ToString();
            string hive = keyname.Split(new char[1] { '\\' })[0];
            string subkey = keyname.Substring(keyname.IndexOf('\\') + 1);

            return GetRegValue64(GetRegHiveFromString(hive), subkey, inPropertyName);
        }
        
        /// <summary>
        /// Opens with Execute and no WOW64 bit, so the process's default view applies. A value that
        /// is missing or does not fit the buffer gives null.
        /// </summary>
        public static string GetRegValue64(UIntPtr inHive, string inKeyName, string inPropertyName) {
            IntPtr ikey          = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Execute;
            try {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int) ((uint) RegSAM.QueryValue | (uint) in32or64key), out ikey);
                if (lResult != 0) {
                    return null;
                }

                // valueType receives the value type. length is the buffer size in bytes, so a value
                // larger than 1024 bytes does not fit.
                uint valueType = 0;
                uint length = 1024;
                StringBuilder dataAsUni = new StringBuilder(1024);
                if (RegQueryValueEx(ikey, inPropertyName, 0, ref valueType, dataAsUni, ref length) != 0) return null;
                return dataAsUni.ToString();
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
        }

        /// <summary>
        /// The caller's flag is ORed with Read. GetRegValue32 passes WOW64_32Key, which gives the
        /// mask 0x20219. The same 1024-byte limit and null results apply as in the three-argument
        /// version.
        /// </summary>
        public static string GetRegValue64(UIntPtr inHive, string inKeyName, string inPropertyName, RegSAM in32or64key)
        {
            IntPtr ikey = IntPtr.Zero;
            in32or64key = RegSAM.Read | in32or64key;

            try {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int) ((uint) RegSAM.QueryValue | (uint) in32or64key), out ikey);
                // Returning from inside the try still runs the finally block, which closes any
                // handle that was opened.
                if (lResult != 0) return null;

                uint valueType = 0;
                uint length = 1024;
                StringBuilder dataAsUni = new StringBuilder(1024);
                if (RegQueryValueEx(ikey, inPropertyName, 0, ref valueType, dataAsUni, ref length) != 0) return null;
                return dataAsUni.ToString();
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
        }

        /// <summary>
        /// Parses the key name the same way as GetRegValue64, but always reads from the 32-bit
        /// view.
        /// </summary>
        public static string GetRegValue32(this RegistryKey inKey, string inPropertyName) {
            string keyname = inKey.ToString();
            string hive    = keyname.Split(new char[1] { '\\' })[0];
            string subkey  = keyname.Substring(keyname.IndexOf('\\') + 1);

            return GetRegValue64(GetRegHiveFromString(hive), subkey, inPropertyName, RegSAM.WOW64_32Key);
        }

        /// <summary>
        /// Numeric registry type codes. Aliases share a value, for example REG_DWORD and
        /// REG_DWORD_LITTLE_ENDIAN are both 4, so a value converted back to this enum can print as
        /// either name.
        /// </summary>
        public enum ValueTypes
        {
            REG_NONE = 0,
            REG_SZ = 1,
            REG_EXPAND_SZ = 2,
            REG_BINARY = 3,
            REG_DWORD = 4,
            REG_DWORD_LITTLE_ENDIAN = 4,
            REG_DWORD_BIG_ENDIAN = 5,
            REG_LINK = 6,
            REG_MULTI_SZ = 7,
            REG_RESOURCE_LIST = 8,
            REG_FULL_RESOURCE_DESCRIPTOR = 9,
            REG_RESOURCE_REQUIREMENTS_LIST = 10,
            REG_QWORD = 11,
            REG_QWORD_LITTLE_ENDIAN = 11
        }

        /// <summary> Set value </summary>
        public static int SetRegKeyValue64(UIntPtr inHive, string inKeyName, string lpValueName, ValueTypes dwType, object cbData) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Write;

            try {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int) in32or64key, out ikey);

                if (lResult != 0) return -1;
                uint valueType = ((uint) dwType);

                StringBuilder sb = new StringBuilder(1024);
                sb.Append(cbData);
                uint len = (uint)sb.Length + 1;
                RegSetValueEx(ikey, lpValueName, 0, valueType, sb, len);
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary> Set value </summary>
        public static int SetRegKeyValue64(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string lpValueName, ValueTypes dwType, string value) {
            IntPtr ikey = IntPtr.Zero;

            try
            {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int)in32or64key, out ikey);

                if (lResult != 0) return -1;

                uint valueType = ((uint)dwType);

                StringBuilder sb = new StringBuilder(1024);
                sb.Append(value);
                uint len = (uint)sb.Length + 1;
                RegSetValueEx(ikey, lpValueName, 0, valueType, sb, len);
            }
            finally
            {
                if (ikey != IntPtr.Zero)
                {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary>
        /// Trims outer backslashes and splits the path so that the parent can be opened and the
        /// last segment deleted. For example, "Software\A\B\" gives the parent "Software\A\" and
        /// the key name "B". A single segment gives an empty parent, which opens the hive itself.
        /// After a successful open the result is 0, because the RegDeleteKey status is not read.
        /// </summary>
        public static int DeleteRegKey(UIntPtr inHive, string inSubKey) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Write;

            try {
                inSubKey = inSubKey.Trim(new char[1] { '\\' });
                string[] subkeys = inSubKey.Split(new char[1] { '\\' });
                string Key = string.Empty;
                for (int i = 0; i < subkeys.Length - 1; i++) {
                    Key += subkeys[i] + "\\";
                }
                string keyName = subkeys[subkeys.Length - 1];

                uint lResult = RegOpenKeyEx(inHive, Key, 0, (int) in32or64key, out ikey);

                if (lResult != 0) return -1;
                RegDeleteKey(ikey, keyName);
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary>
        /// The parent path and the child name are given separately, so no trimming or splitting is
        /// done.
        /// </summary>
        public static int DeleteRegKey(UIntPtr inHive, string inSubKey, string inSubKeyName) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Write;

            try {
                uint lResult = RegOpenKeyEx(inHive, inSubKey, 0, (int)in32or64key, out ikey);

                if (lResult != 0) return -1;
                RegDeleteKey(ikey, inSubKeyName);
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary>
        /// Splits the path as DeleteRegKey does. "Software\A\B" with value "V" opens "Software\A\"
        /// and deletes "V" from the subkey "B". Returns 0 once the parent opens.
        /// </summary>
        public static int DeleteKeyValue(UIntPtr inHive, string inSubKey, string lpValueName) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Write;

            try {
                inSubKey = inSubKey.Trim(new char[1] { '\\' });
                string[] subkeys = inSubKey.Split(new char[1] { '\\' });
                string rootKey = string.Empty;
                for (int i = 0; i < subkeys.Length - 1; i++) {
                    rootKey += subkeys[i] + "\\";
                }
                string keyName = subkeys[subkeys.Length - 1];

                uint lResult = RegOpenKeyEx(inHive, rootKey, 0, (int) in32or64key, out ikey);

                if (lResult != 0) return -1;
                RegDeleteKeyValue(ikey, keyName, lpValueName);
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary>
        /// The caller supplies the already-split parent and subkey. Returns -1 only when the parent
        /// cannot be opened.
        /// </summary>
        public static int DeleteKeyValue(UIntPtr inHive, string inRootKey, string inSubKey, string lpValueName) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Write;

            try {
                uint lResult = RegOpenKeyEx(inHive, inRootKey, 0, (int) in32or64key, out ikey);

                if (lResult != 0) return -1;
                RegDeleteKeyValue(ikey, inSubKey, lpValueName);
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary>
        /// Opens the full key path directly and deletes the named value from it. Returns 0 once the
        /// key opens.
        /// </summary>
        public static int DeleteRegValue(UIntPtr inHive, string inSubKey, string lpValueName) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Write;

            try {
                uint lResult = RegOpenKeyEx(inHive, inSubKey, 0, (int) in32or64key, out ikey);

                if (lResult != 0) return -1;
                RegDeleteValue(ikey, lpValueName);
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary>
        /// Splits the path as DeleteRegKey does, then removes the last segment together with all of
        /// its subkeys and values.
        /// </summary>
        public static int DeleteRegTree(UIntPtr inHive, string inSubKey) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Write;

            try {
                inSubKey = inSubKey.Trim(new char[1] { '\\' });
                string[] subkeys = inSubKey.Split(new char[1] { '\\' });
                string rootKey = string.Empty;
                for (int i = 0; i < subkeys.Length - 1; i++) {
                    rootKey += subkeys[i] + "\\";
                }
                string keyName = subkeys[subkeys.Length - 1];

                uint lResult = RegOpenKeyEx(inHive, rootKey, 0, (int) in32or64key, out ikey);

                if (lResult != 0) return -1;
                RegDeleteTree(ikey, keyName);
            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }
            return 0;
        }

        /// <summary>
        /// The match is exact and case-sensitive, and it knows only these two hives.
        /// "HKEY_CLASSES_ROOT" or "hkey_local_machine" gives UIntPtr.Zero.
        /// </summary>
        private static UIntPtr GetRegHiveFromString(string inString) {
            if (inString == "HKEY_LOCAL_MACHINE") return HKEY_LOCAL_MACHINE;
            if (inString == "HKEY_CURRENT_USER") return HKEY_CURRENT_USER;
            return UIntPtr.Zero;
        }

        /// <summary>
        /// Returns the value names of the key, an empty array when it has none, or null when the
        /// key cannot be opened. Each name is read into a 1024-character buffer.
        /// </summary>
        public static string[] GetRegEnumValue(UIntPtr inHive, string inKeyName) {
            IntPtr ikey          = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Read;
            ArrayList lstSubKey  = new ArrayList();
            string[] subKey      = null ;
            
            StringBuilder name;

            try {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int) ((uint) RegSAM.QueryValue | (uint) in32or64key), out ikey);
                if (lResult != 0) return null;

                uint length = 1024;
                uint dwIndex = 0;
                uint dwCount = 0;

                // The subkey count lands in dwIndex and is thrown away when the loop resets it to
                // 0. dwCount starts at 0, so if nothing is written there the loop does not run.
                RegQueryInfoKey(ikey, IntPtr.Zero,IntPtr.Zero,0,ref dwIndex,IntPtr.Zero,IntPtr.Zero,ref dwCount,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero);

                for ( dwIndex = 0 ; dwIndex < dwCount; dwIndex++)
                {
                    name = new StringBuilder(1024);

                    // length is reset on each pass because RegEnumValue overwrites it with the
                    // number of characters it copied.
                    length = 1024;
                    lResult = RegEnumValue(ikey, dwIndex, name, ref length, 0, 0, null, 0);

                    // lResult is not read, so every index from 0 to dwCount - 1 adds one entry.
                    lstSubKey.Add(name.ToString());
                }

            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }

            // ToArray with typeof(string) builds a typed string[] from the ArrayList.
            subKey = (string[])lstSubKey.ToArray(typeof(string)) ;
            return subKey ;
        }

        /// <summary>
        /// Same pattern as GetRegEnumValue, but it loops over the subkey count and returns subkey
        /// names. The value count read into dwCount is not used.
        /// </summary>
        public static string[] GetRegEnumKeyEx(UIntPtr inHive, string inKeyName) {
            IntPtr ikey = IntPtr.Zero;
            RegSAM in32or64key = RegSAM.Read;
            ArrayList lstSubKey = new ArrayList();
            string[] subKey = null;

            try {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, (int) ((uint) RegSAM.QueryValue | (uint) in32or64key), out ikey);
                if (lResult != 0) return null;

                uint length = 1024;
                uint dwIndex = 0;
                uint dwSubKeyCount = 0;
                uint dwCount = 0;

                
                RegQueryInfoKey(ikey, IntPtr.Zero, IntPtr.Zero, 0, ref dwSubKeyCount, IntPtr.Zero, IntPtr.Zero, ref dwCount, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

                for (dwIndex = 0; dwIndex < dwSubKeyCount; dwIndex++)
                {
                    StringBuilder name = new StringBuilder(1024);
                    length = 1024;

                    lResult = RegEnumKeyEx(ikey, dwIndex, name, ref length, 0, 0, null, 0);
                    lstSubKey.Add(name.ToString());

                }

            }
            finally {
                if (ikey != IntPtr.Zero) {
                    RegCloseKey(ikey);
                }
            }

            subKey = (string[])lstSubKey.ToArray(typeof(string));
            return subKey;
        }


        /// <summary>
        /// value's runtime type must match valueKind: int for DWord, byte[] for Binary, string[]
        /// for MultiString, and string for String or ExpandString. A mismatch throws inside the try
        /// and is caught there, so the method returns -1. A null value throws at GetType, before
        /// the try.
        /// </summary>
        public static int SetRegKeyValue64(UIntPtr inHive, string inKey, string lpValueName, Object value, RegistryValueKind valueKind)
        {
            Type valueType = value.GetType();
            RegSAM in32or64key = RegSAM.Write;
            IntPtr ikey = IntPtr.Zero;

            try
            {
                uint lResult = RegOpenKeyEx(inHive, inKey, 0, (int)in32or64key, out ikey);

                if (lResult != 0) return -1;
                
                if (valueKind == RegistryValueKind.DWord && valueType == typeof(Int32))
                {
                    int temp = (int)value;
                    // A DWORD is written as 4 bytes taken from the int.
                    RegSetValueEx(ikey, lpValueName, IntPtr.Zero, RegistryValueKind.DWord, ref temp, 4);
                }
                else if (valueKind == RegistryValueKind.Binary && valueType == typeof(Byte[]))
                {
                    byte[] temp = (byte[])value;
                    RegSetValueEx(ikey, lpValueName, IntPtr.Zero, RegistryValueKind.Binary, temp, temp.Length);
                }
                else if (valueKind == RegistryValueKind.MultiString && valueType == typeof(string[]))
                {
                    // Each string is followed by a NUL, and one more NUL ends the list. ["a","bc"]
                    // becomes "a\0bc\0\0", which is 6 UTF-16 characters and so 12 bytes.
                    string[] tempArray = (string[])value;
                    System.Text.StringBuilder tempSb = new System.Text.StringBuilder();
                    foreach (string val in tempArray)
                    {
                        tempSb.Append(val);
                        tempSb.Append('\0');
                    }
                    tempSb.Append('\0');
                    byte[] temp = System.Text.Encoding.Unicode.GetBytes(tempSb.ToString());
                    RegSetValueEx(ikey, lpValueName, IntPtr.Zero, RegistryValueKind.MultiString, temp, temp.Length);
                }
                else if ((valueKind == RegistryValueKind.String ||
                             valueKind == RegistryValueKind.ExpandString) && valueType == typeof(string))
                {

                    // The text gets a trailing NUL, and its size is the character count times the
                    // system character size. With 2-byte characters, "abc" becomes "abc\0", which
                    // is 4 characters and so 8 bytes.
                    int tempSize = Marshal.SystemDefaultCharSize;
                    string temp = string.Format("{0}{1}", value, '\0');
                    RegSetValueEx(ikey, lpValueName, IntPtr.Zero, valueKind, temp, temp.Length * tempSize);
                }
                else if (valueType.IsArray)
                {
                    throw new ArgumentException("Only string and byte arrays can written as registry values");
                }
                else
                {
                    throw new ArgumentException("Type does not match the valueKind");
                }
            }
            catch (Exception) {
                return -1;
            }
            finally
            {
                if (ikey != IntPtr.Zero)
                {
                    RegCloseKey(ikey);
                }
            }
            // Reached after a successful open and a type match. The RegSetValueEx status is not
            // read.
            return 0;
        }

        #endregion
    }

}
