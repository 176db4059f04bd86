using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Wraps an open package handle. Calling Dispose before OpenPackage throws, because m_handle is
    /// still null. OpenPackage throws a Win32Exception with the installer's status when the package
    /// cannot be opened.
    /// </summary>
    public class Installer : IDisposable
    {
        public Installer()
        { }

        #region public functions

        public void OpenPackage(String package)
        {
            IntPtr hDb;
            // UI level 2 selects no UI. This setting is process-wide, so it also affects later
            // installer calls.
            int uiLevel = 2;
            SetInternalUI(uiLevel, IntPtr.Zero);
            UInt32 result = MsiOpenPackage(package, out hDb);
            if (result != ERROR_SUCCESS)
                throw new Win32Exception((int)result);
            // A package opened before by this instance is closed.
            if (m_handle != null)
                m_handle.Dispose();
            m_handle = new MsiHandle(hDb);
        }

        /// <summary>
        /// Hands the raw handle to the caller, who must close it.
        /// </summary>
        public static void OpenPackage(String package, out IntPtr handle)
        {
            int uiLevel = 2;
            SetInternalUI(uiLevel, IntPtr.Zero);
            UInt32 result = MsiOpenPackage(package, out handle);
            if (result != ERROR_SUCCESS)
                throw new Win32Exception((int)result);
        }


        public static void SetInternalUI(int uiLevel, IntPtr window)
        {
            MsiSetInternalUI(uiLevel, window );
        }

        /// <summary>
        /// The buffer and length start at 1024 characters; a longer property value is read again
        /// into a buffer of the length returned. A failed read gives null.
        /// </summary>
        public String GetProperty(string propertyName)
        {
            StringBuilder value = new StringBuilder(MaxPathLength);
            int length = MaxPathLength;
            int result = MsiGetProperty(m_handle.Handle, propertyName, value, ref length);
            if (result == ERROR_MORE_DATA)
            {
                value = new StringBuilder(++length);
                result = MsiGetProperty(m_handle.Handle, propertyName, value, ref length);
            }
            return result == ERROR_SUCCESS ? value.ToString() : null;
        }

        public void SetProperty(string propertyName, string propertyValue)
        {
            MsiSetProperty(m_handle.Handle, propertyName, propertyValue);
        }

        /// <summary>
        /// Opens the package without UI, reads one property and closes the handle before returning.
        /// A value longer than the buffer is read again into one of the length returned; a failed
        /// read gives null, and a package that cannot be opened throws, as OpenPackage does.
        /// </summary>
        public static string GetProductProperty(string package, string property)
        {
            IntPtr hDb;
            OpenPackage(package, out hDb);
            MsiHandle handle = new MsiHandle(hDb);
            
            int propValueLength = MaxPathLength;
            StringBuilder propertyValue = new StringBuilder(propValueLength);

            UInt32 result = MsiGetProductProperty(handle.Handle, property, propertyValue, ref propValueLength);
            if (result == ERROR_MORE_DATA)
            {
                propertyValue = new StringBuilder(++propValueLength);
                result = MsiGetProductProperty(handle.Handle, property, propertyValue, ref propValueLength);
            }

            handle.Dispose();

            return result == ERROR_SUCCESS ? propertyValue.ToString() : null;
        }

        /// <summary>
        /// Installs with no UI and returns the Windows Installer status, where 0 means success.
        /// </summary>
        public static UInt32 InstallProduct(string packagePath, string commandLine)
        {
            SetInternalUI(2, IntPtr.Zero);
            return MsiInstallProduct(packagePath, commandLine);
        }

        #endregion

        #region DLL Imports

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern UInt32 MsiOpenPackage(string package, out IntPtr handle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern UInt32 MsiSetInternalUI(int uiLevel, IntPtr handle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiGetProperty(IntPtr handle, string szName,
                [Out] StringBuilder szValueBuf, ref int pchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern int MsiSetProperty(IntPtr handle, string szName, string szValue);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiGetProductProperty(IntPtr product, string property, StringBuilder val, ref int valueLength);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern UInt32 MsiInstallProduct(string packageName, string commandLine);
        #endregion

        #region private stuff

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
                m_handle.Dispose();
            }
        }

        
        #endregion

        #region constants

        public const string MSI_DLL = "msi.dll";
        public const int MaxPathLength = 1024;
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;

        #endregion

        #region member variables

        private MsiHandle m_handle;

        #endregion
    }
}
