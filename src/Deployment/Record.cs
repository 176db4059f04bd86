using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Wraps an MSI record handle, which is closed by Dispose and not by finalization.
    /// </summary>
    public class Record : IDisposable
    {
        public Record(IntPtr handle)
        {
            m_handle = new MsiHandle(handle);
        }

        public int DataSize(int field)
        {
            return (int)MsiRecordDataSize(m_handle.Handle, (uint)field);
        }

        public String GetString(int field)
        {
            // The buffer is sized as the data length plus one for the terminator. A 5-character
            // field gives capacity 6, and that value is passed as the count. An integer field's
            // data size is that of an int, not of its digits, so a text that does not fit is read
            // again into a buffer of the length returned. A failed read gives null.
            StringBuilder record = new StringBuilder(DataSize(field) + 1);
            uint length = (uint)record.Capacity;
            uint result = MsiRecordGetString(m_handle.Handle, (uint)field, record, ref length);
            if (result == ERROR_MORE_DATA)
            {
                record = new StringBuilder((int)length + 1);
                length = (uint)record.Capacity;
                result = MsiRecordGetString(m_handle.Handle, (uint)field, record, ref length);
            }
            return result == ERROR_SUCCESS ? record.ToString() : null;
        }

        public IntPtr Handle
        {
            get { return m_handle.Handle; }
        }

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

        ~Record()
        {
            Dispose(false);
        }

        private const UInt32 ERROR_SUCCESS = 0;
        private const UInt32 ERROR_MORE_DATA = 234;

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiRecordDataSize(IntPtr record, uint field);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiRecordGetString(IntPtr record, uint field, StringBuilder data, ref uint count);


        private MsiHandle m_handle;
    }
}
