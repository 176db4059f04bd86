using System;
using System.Globalization;
using System.Management;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Machine facts for the log header, read through WMI. Where WMI cannot be used (it throws
    /// NotImplementedException under Mono), each reader falls back to what the Environment class
    /// knows, or to an empty value.
    /// </summary>
    public static class SystemInfo
    {
        public static bool Is64BitOperatingSystem
        {
            get
            {
                return Environment.Is64BitOperatingSystem;
            }
        }

        /// <summary>
        /// For example "Microsoft Windows 7 Professional".
        /// </summary>
        public static string GetOSName()
        {
            try
            {
                return GetWmiValue("Win32_OperatingSystem", "Caption").Trim();
            }
            catch (Exception)
            {
                return Environment.OSVersion.VersionString;
            }
        }

        /// <summary>
        /// For example "Service Pack 1"; empty when none is installed.
        /// </summary>
        public static string GetOSSP()
        {
            try
            {
                return GetWmiValue("Win32_OperatingSystem", "CSDVersion");
            }
            catch (Exception)
            {
                return Environment.OSVersion.ServicePack;
            }
        }

        public static string GetProcessorName()
        {
            try
            {
                return GetWmiValue("Win32_Processor", "Name").Trim();
            }
            catch (Exception)
            {
                return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty;
            }
        }

        /// <summary>
        /// The maximum clock speed, for example "2400 MHz".
        /// </summary>
        public static string GetProcessorSpeed()
        {
            try
            {
                return string.Format("{0} MHz", GetWmiValue("Win32_Processor", "MaxClockSpeed"));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Total physical memory in GB (1024^3 bytes); 0 when it cannot be read.
        /// </summary>
        public static double GetMemorySize()
        {
            try
            {
                return Convert.ToDouble(GetWmiValue("Win32_ComputerSystem", "TotalPhysicalMemory"), CultureInfo.InvariantCulture) / (1024 * 1024 * 1024);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The property of the first instance of the class, as text ("" for a null property).
        /// Kept apart from the callers so that a missing System.Management fails inside their try.
        /// </summary>
        private static string GetWmiValue(string wmiClass, string property)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT {0} FROM {1}", property, wmiClass)))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    return Convert.ToString(item[property], CultureInfo.InvariantCulture);
                }
            }

            return string.Empty;
        }
    }
}
