using System;
using System.Text;

namespace Talrelor.DeploymentManager
{
    /// <summary>
    /// Plain data holder for one deployable product. Every field is a managed value, so Dispose
    /// only suppresses finalization.
    /// </summary>
    class Product : IDisposable
    {
        bool selected;
        string productDisplayName;
        string productName;
        string productCode;
        string productVersion;
        string productInstalledVersion;
        string description;
        string setupPath;
        string args;
        string uninstallCommand;
        string manufacturer;
        

        public Product()
        {

        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public string ProductDisplayName
        {
            get { return productDisplayName; }
            set { productDisplayName = value; }
        }

        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        public string ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }

        public string ProductVersion
        {
            get { return productVersion; }
            set { productVersion = value; }
        }

        public string ProductInstalledVersion
        {
            get { return productInstalledVersion; }
            set { productInstalledVersion = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string SetupPath
        {
            get { return setupPath; }
            set { setupPath = value; }
        }

        public string Args
        {
            get { return args; }
            set { args = value; }
        }

        public string UninstallCommand
        {
            get { return uninstallCommand; }
            set { uninstallCommand = value; }
        }

        public string Manufacturer
        {
            get { return manufacturer; }
            set { manufacturer = value; }
        }
        /// <summary>
        /// Disposes of this object.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the object, don't finalize it...
            Dispose(true);
        }
        /// <summary>
        /// Cleanup of this class.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {

            // Idempotent design
            if (disposing)
            {
                // object being disposed, so suppress finalize...
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~Product()
        {
            // The finalizer passes false, so no cleanup happens here. Product holds only managed
            // strings and needs none.
            Dispose(false);
        }
    }

    /// <summary>
    /// Owns one Windows Installer handle. It is closed only through Dispose, because the finalizer
    /// path skips the close.
    /// </summary>
    class MsiHandle : IDisposable
    {
        /// <summary>
        /// method in msi.dll
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiCloseHandle",CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint MsiCloseHandle(IntPtr handle);

        private IntPtr m_handle = System.IntPtr.Zero;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="handle"></param>
        public MsiHandle(IntPtr handle)
        {
            m_handle = handle;
        }
        /// <summary>
        /// Get/Sets handle
        /// </summary>
        public IntPtr Handle
        {
            get { return m_handle; }
            set { m_handle = value; }
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~MsiHandle() { Dispose(false); }

        /// <summary>
        /// Disposes of this object.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the object, don't finalize it...
            Dispose(true);
        }

        /// <summary>
        /// Cleans up the handle...
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // Idempotent design
            if (disposing)
            {
                // object being disposed, so suppress finalize...
                GC.SuppressFinalize(this);

                // A zero handle means nothing is open, so there is nothing to close.
                if (m_handle != IntPtr.Zero)
                {
                    MsiCloseHandle(m_handle);
                }

                // Zeroing the handle makes a second Dispose a no-op, so the native handle is never
                // closed twice.
                m_handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Represents a MSI Record
    /// </summary>
    public class Record : IDisposable
    {
        private MsiHandle m_handle;
        /// <summary>
        /// methods in msi.dll
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiRecordDataSize", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint MsiRecordDataSize(IntPtr record, uint field);
        [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiRecordGetString", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint MsiRecordGetString(IntPtr record, uint field, System.Text.StringBuilder data, ref uint count);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="handle"></param>
        public Record(IntPtr handle)
        {
            // The record takes ownership of the raw handle. Disposing the record closes it, so
            // callers must not close it themselves.
            m_handle = new MsiHandle(handle);
        }
        /// <summary>
        /// Gets the size of a field...
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public int DataSize( int field )
        {
            // A negative field index wraps to a large unsigned value when cast.
            return (int) MsiRecordDataSize( m_handle.Handle, (uint) field );
        }
        /// <summary>
        /// Gets the string value of the data.
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public string GetString(int field)
        {
            // MsiRecordDataSize counts characters without the terminating null, so one is added
            // for it. A field holding "Setup" (5 characters) gives a buffer of capacity 6.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(DataSize(field) + 1);

            // cnt goes in as the buffer size in characters, including room for the null. On return
            // it holds the number of characters copied, without the null.
            uint cnt = (uint)sb.Capacity;

            // An integer field reports sizeof(int) as its size whatever its digits, so a longer
            // number gives ERROR_MORE_DATA (234) and, in cnt, the length it needs; it is read again.
            // Any other result is not checked, and an empty buffer yields an empty string.
            if (MsiRecordGetString(m_handle.Handle, (uint)field, sb, ref cnt) == 234)
            {
                sb = new System.Text.StringBuilder((int)cnt + 1);
                cnt = (uint)sb.Capacity;
                MsiRecordGetString(m_handle.Handle, (uint)field, sb, ref cnt);
            }

            return sb.ToString();
        }
        /// <summary>
        /// Returns the MSI record handle
        /// </summary>
        public IntPtr Handle
        {
            // After Dispose this returns IntPtr.Zero.
            get { return m_handle.Handle; }
        }

        /// <summary>
        /// Disposes of this object.
        /// </summary>
        public void Dispose()
        {
            // Dispose of the object, don't finalize it...
            Dispose(true);
        }

        /// <summary>
        /// Cleans up the Msi Handle...
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // Idempotent design
            if (disposing)
            {
                // object being disposed, so suppress finalize...
                GC.SuppressFinalize(this);

                // Closes the owned handle. Repeated calls are harmless because MsiHandle clears
                // its handle after closing it.
                m_handle.Dispose();
            }
        }
        /// <summary>
        /// Destructor.
        /// </summary>
        ~Record() { Dispose(false); }
    }
}
