using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Talrelor.DeploymentManager {
    /// <summary>
    /// Wrapper over msi.dll. An instance holds one package handle from OpenPackage and releases it
    /// in Dispose; the static members open and release their own handles.
    /// </summary>
    public class Installer : IDisposable {
        /// <summary>
        /// create max path value .
        /// </summary>
        public const int MaxPathLength = 1024;
        public  const string MSI_DLL = "msi.dll";

        //Routine to open Package.
        [DllImport(MSI_DLL, CharSet = CharSet.Unicode)]
        static extern uint MsiOpenPackage(string package, out IntPtr handle);

        //Routine to set internal UI function.
        [DllImport(MSI_DLL, CharSet = CharSet.Unicode)]
        static extern uint MsiSetInternalUI(int uiLevel, IntPtr handle);

        //Routine to get a value from the MSI install property table, such as ProductName.
        [DllImport(MSI_DLL, CharSet = CharSet.Unicode)]
        static extern int MsiGetProperty(IntPtr handle, string szName, [Out] StringBuilder szValueBuf, ref int pchValueBuf);

        //Routine to set a value in the MSI property table.
        [DllImport(MSI_DLL, CharSet = CharSet.Unicode)]
        static extern int MsiSetProperty(IntPtr handle, string szName, string szValue);

        //Routine to Get Product Parameter
        [DllImport(MSI_DLL, CharSet = CharSet.Auto)]
        private static extern uint MsiGetProductProperty(IntPtr product, string property, StringBuilder val, ref int valueLength);

        /// <summary>
        /// Set only by OpenPackage, which must run before GetProperty, SetProperty or Dispose.
        /// </summary>
        private MsiHandle m_handle;

        /// <summary>
        /// Initializes a new installer class.
        /// </summary>
        public Installer() {
        }

        /// <summary>
        /// Open the MSI and hold its handle from native libraries.
        /// </summary>
        /// <param name="package"></param>
        public void OpenPackage(string package) {

            IntPtr handle;

            // The Windows Installer UI level applies to the whole process. It is set before
            // opening the package so that no dialog appears, and it stays in effect for later
            // calls.
            int uiLevel = 2; // INSTALLUILEVEL_NONE

            SetInternalUI(uiLevel, IntPtr.Zero);
            // The result code is ignored. If opening fails the handle stays zero, and later reads
            // return an empty string.
            MsiOpenPackage(package, out handle);
            m_handle = new MsiHandle(handle);
        }

        /// <summary>
        /// Open the MSI and hold its handle from native libraries.
        /// </summary>
        /// <param name="package"></param>
        public static void OpenPackage(string package, out IntPtr handle) {
            int uiLevel = 2; // INSTALLUILEVEL_NONE
            SetInternalUI(uiLevel, IntPtr.Zero);
            MsiOpenPackage(package, out handle);
        }

        /// <summary>
        /// Set the install windows UI level with a parent window.
        /// </summary>
        /// <param name="uiLevel"></param>
        /// <param name="window"></param>
        public static void SetInternalUI(int uiLevel, IntPtr window) {
            MsiSetInternalUI(uiLevel, window);
        }

        /// <summary>
        /// Query the MSI Property Table for Property Values.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public string GetProperty(string propertyName) {
            StringBuilder builder = new StringBuilder(MaxPathLength);
            // The size argument counts characters. MsiGetProperty overwrites it with the length of
            // the value.
            int sizeOfBuilder = Installer.MaxPathLength;
            MsiGetProperty(m_handle.Handle, propertyName, builder, ref sizeOfBuilder);
            return builder.ToString();
        }

        /// <summary>
        /// Set Properties in the MSI Property table.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="propertyValue"></param>
        public void SetProperty(string propertyName, string propertyValue) {
            MsiSetProperty(m_handle.Handle, propertyName, propertyValue);
        }

        //Return exactly the same value as GetProperty call.
        public static string GetProductProperty(string package, string property) {
            MsiHandle msiHandle;
            IntPtr handle;

            OpenPackage(package, out handle);
            msiHandle = new MsiHandle(handle);

            int maxpath = Installer.MaxPathLength;
            StringBuilder sb = new StringBuilder(maxpath);
            // The package handle from MsiOpenPackage serves as the product handle. It is released
            // right after the read, so every call opens the package again.
            MsiGetProductProperty(msiHandle.Handle, property, sb, ref maxpath);

            msiHandle.Dispose();
            return sb.ToString();
        }

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
        }

        private void Dispose(bool disposing) {
            if (disposing) {
                GC.SuppressFinalize(this);
                m_handle.Dispose();
            }
        }
        #endregion
    }
}
