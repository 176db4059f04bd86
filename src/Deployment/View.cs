using System;
using System.Runtime.InteropServices;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Wraps an MSI view handle opened on a Database. Execute runs the query and Fetch returns
    /// its rows one at a time. Callers must call Dispose, because finalization closes nothing.
    /// </summary>
    public class View : IDisposable
    {
        public View(Database db, String query)
        {
            IntPtr hView;
            MsiDatabaseOpenView(db.Handle, query, out hView);
            m_handle = new MsiHandle(hView);
        }

        public void Execute()
        {
            MsiViewExecute(m_handle.Handle, IntPtr.Zero);
        }

        /// <summary>
        /// Returns the next row, or null after the last one (ERROR_NO_MORE_ITEMS) or when the
        /// fetch fails.
        /// </summary>
        public Record Fetch()
        {
            IntPtr hRecord;
            if (MsiViewFetch(m_handle.Handle, out hRecord) != ERROR_SUCCESS)
                return null;
            return new Record(hRecord);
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

        ~View()
        {
            Dispose(false);
        }

        private const UInt32 ERROR_SUCCESS = 0;

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiDatabaseOpenView(IntPtr database, String query, out IntPtr view);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiViewFetch(IntPtr view, out IntPtr record);

        private MsiHandle m_handle;
    }
}
