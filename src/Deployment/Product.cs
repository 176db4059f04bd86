/*
 * Holds the descriptive and setup data for one installable product as settable properties, and
 * orders products by ProductName; disposing only suppresses finalization and releases nothing.
 */
using System;

namespace Talrelor.Deployment
{

    public class Product : IDisposable
    {
        public Product()
        {
        }


        public bool Selected { get; set; }
        public string ProductDisplayName { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public string ProductInstalledVersion { get; set; }
        public string Description { get; set; }
        public string SetupPath { get; set; }
        public string Args { get; set; }
        public string UninstallCommand { get; set; }
        public string Manufacturer { get; set; }
        public string PackagePath { get; set; }
        public uint MsiReturnCode { get; set; }
        public int RunAutoLoader { get; set; }
        public string UninstallArgs { get; set; }
        public string ShortName { get; set; }
        public string PackageDef { get; set; }
        public Version MinInfrastructureVer { get; set; }

        #region IDisposable
        public void Dispose()
        {
            // Explicit disposal suppresses the finalizer, so the object skips the finalization
            // queue.
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
                GC.SuppressFinalize(this);

        }
        /// <summary>
        /// Runs only when Dispose was never called, and Dispose(false) then does nothing.
        /// </summary>
        ~Product()
        {
            Dispose(false);
        }
        #endregion
      public int CompareTo(Object obj)
      {
        // An argument that is not a Product throws InvalidCastException here, and a null argument
        // leads to a NullReferenceException below.
        Product other = (Product)obj;
    
        int result;
        // Culture-sensitive string comparison; it throws if this ProductName is null, while a null
        // name on the other product sorts first.
        result = ProductName.CompareTo(other.ProductName);
       
          
        if (result == 0)
        {
            result = ProductName.CompareTo(other.ProductName);

        }
        return result;

       }
   
    }
   
}
