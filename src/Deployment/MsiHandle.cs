/*
 * Holds one raw msi.dll handle and closes it with MsiCloseHandle; Database, Installer and Record
 * each keep one.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace Talrelor.Deployment
{
    internal class MsiHandle : IDisposable
    {
        public MsiHandle(IntPtr handle)
        {
            m_handle = handle;
        }

        public IntPtr Handle
        {
            get
            {
                return m_handle;
            }
            set
            {
                m_handle = value;
            }
        }

        ~MsiHandle()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the disposing path closes the handle, so the finalizer releases nothing. Zeroing
        /// the field afterwards makes a second Dispose skip the close.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                GC.SuppressFinalize(this);
                if (m_handle != IntPtr.Zero)
                    MsiCloseHandle(m_handle);
                m_handle = IntPtr.Zero;
            }
        }

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 MsiCloseHandle(IntPtr handle);

        private IntPtr m_handle = IntPtr.Zero;
    }
}
