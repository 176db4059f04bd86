/*
 * Opens an MSI database through msi.dll, either by path or from an already open handle, and keeps
 * that handle in an MsiHandle that Dispose closes. Property lookups build SQL text and run it
 * through ExecuteMsiDbQuery, which returns the first column of the first row it fetches as a
 * string. GetLocalizedProductName applies a transform in view mode before its query, because the
 * _TransformView table it reads is filled only by that call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Talrelor.Deployment
{
    public class Database : IDisposable
    {
        #region constructors

        /// <summary>
        /// Takes ownership of a handle that is already open, so disposing this Database closes it.
        /// </summary>
        public Database(IntPtr handle)
        {
            m_handle = new MsiHandle(handle);
        }

        public Database(String filename, OpenMode mode)
        {
            IntPtr hDb;
            // The mode's integer is passed in the pointer-sized persist argument, where
            // MsiOpenDatabase accepts its predefined open modes.
            MsiOpenDatabase(filename, new IntPtr((int)mode), out hDb);
            m_handle = new MsiHandle(hDb);
        }

        public Database(String filename, String persist)
        {
            IntPtr hDb;
            // Here persist is passed as text, which MsiOpenDatabase takes as the path of an output
            // database.
            MsiOpenDatabase(filename, persist, out hDb);
            m_handle = new MsiHandle(hDb);
        }
        #endregion

        #region public functions

        public void ApplyTransform(String transformFile, int errorConditions)
        {
            // errorConditions can be obtained by combining the values from the ErrorConditions enumeration
            MsiDatabaseApplyTransform(m_handle.Handle, transformFile, errorConditions);
        }

        public void Commit()
        {
            MsiDatabaseCommit(m_handle.Handle);
        }

        public String GetProperty(string propertyName)
        {
            // A name holding an apostrophe would end the quoted literal in the SQL text, so it
            // gives "" without a query; a null name is formatted as an empty literal.
            if (propertyName != null && propertyName.Contains("'"))
                return string.Empty;
            string query = String.Format("SELECT `Value` FROM Property WHERE `Property` = '{0}'", propertyName);
            return ExecuteMsiDbQuery(query);
        }

        /// <summary>
        /// Returns the text after REG_KEY_INSTRUMENTS. "Software\Talrelor\Instruments\Foo" gives
        /// "Foo". If the prefix is absent, the result is "".
        /// </summary>
        public string GetProductShortName()
        {
            // 'ProxyCLSID' registry entry is unique for each product
            // The value of this registry entry is 'Software\Talrelor\Indtruments\YOUR_PRODUCT_NAME'
            // We have to get this PRODUCT_NAME in order to find the Uninstall entry. 
            string query = "SELECT `Key` FROM Registry WHERE `Name` = 'ProxyCLSID'" ;
            string REG_KEY = ExecuteMsiDbQuery(query) ;
            string prodShortName = "";
            
            if(REG_KEY.ToUpper().Contains(REG_KEY_INSTRUMENTS.ToUpper()))
                prodShortName = REG_KEY.Substring(REG_KEY_INSTRUMENTS.Length);
          
            return prodShortName;
        }

        public string GetLocalizedProductName(string mstPath)
        {

            string query = "SELECT `Data` FROM _TransformView WHERE `Table`='Property' AND `Column` = 'Value' AND `Row` = 'ProdName'";

            // Flag 0x100 makes MSI record the transform's changes in _TransformView, so the query
            // above reads the new Value of the ProdName row.
            ApplyTransform(mstPath, (int)ErrorConditions.MsitransformErrorViewtransform);

            return ExecuteMsiDbQuery(query);
        }
        #endregion

        /// <summary>
        /// Gives "" when no row is fetched, when the column read returns null, or when anything
        /// throws, in which case the exception is written to the console.
        /// </summary>
        private string ExecuteMsiDbQuery(string query)
        {
            int tempBuffSize = 1024;
            StringBuilder outBuf = new StringBuilder(tempBuffSize);

            try
            {
                View view = new View(this, query);
                view.Execute();
                using (Record record = view.Fetch())
                {
                    if (record != null)
                    {
                        outBuf.Append(record.GetString(1));
                        // The using block disposes the record again; that second call skips the
                        // close because MsiHandle zeroes its handle after the first.
                        record.Dispose();
                    }
                }
                view.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception {0}", ex);
            }
            
            return outBuf.ToString();
        }
        #region public members

        public IntPtr Handle
        {
            get { return m_handle.Handle; }
        }
        
        #endregion
        #region private stuff

        /// <summary>
        /// Passes false, which releases nothing; the handle is closed only through Dispose.
        /// </summary>
        ~Database()
        {
            Dispose(false);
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

        /// <summary>
        /// GetProductShortName compares this prefix with the key after upper-casing both, so case
        /// does not matter for the match.
        /// </summary>
        private const string REG_KEY_INSTRUMENTS = @"Software\Talrelor\Instruments\";
        #endregion

        #region dll imports

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiOpenDatabase(String path, String persist, out IntPtr database);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiOpenDatabase(String path, IntPtr openMode, out IntPtr database);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiDatabaseApplyTransform(IntPtr database, String transformFile, int errorConditions);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern UInt32 MsiDatabaseCommit(IntPtr handle);

        #endregion
        #region enumerations / flags

        [Flags]
        public enum OpenMode
        {
            ReadOnly    = 0,
            Transact    = 1,
            Direct      = 2,
            Create      = 3,
            CreateDirect= 4,
            ListScript  = 5,
            PatchFileW  = 0x10,
            PatchFileA  = 0x20
        }

        /// <summary>
        /// Values combine with |; for example Addexistingrow | Delmissingrow is 0x3 and lets the
        /// transform skip both of those errors.
        /// </summary>
        [Flags]
        public enum ErrorConditions
        {
            MsitransformErrorAddexistingrow     = 0x1,
            MsitransformErrorDelmissingrow      = 0x2,
            MsitransformErrorAddexistingtable   = 0x4,
            MsitransformErrorDelmissingtable    = 0x8,
            MsitransformErrorUpdatemissingrow   = 0x10,
            MsitransformErrorChangecodepage     = 0x20,
            MsitransformErrorViewtransform      = 0x100
        }

        #endregion

        private MsiHandle m_handle;
    }
}
