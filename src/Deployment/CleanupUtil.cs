using System;
using System.Collections;
using System.IO;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Removes files that installers leave behind.
    /// </summary>
    public static class CleanupUtil
    {
        /// <summary>
        /// Deletes each assembly file found by Utilities.FindAssemblyFromGAC, then its version
        /// folder (e.g. 1.0.0.0__token) and name folder in the cache when they are left empty, so
        /// the next install puts a fresh copy there. A file that cannot be deleted goes to the
        /// error log and the others are still tried.
        /// </summary>
        public static void RemoveAssemblyFromCache(ArrayList paths)
        {
            foreach (string path in paths)
            {
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);

                    DirectoryInfo folder = new DirectoryInfo(Path.GetDirectoryName(path));

                    for (int level = 0; level < 2 && folder.GetFileSystemInfos().Length == 0; level++)
                    {
                        DirectoryInfo parent = folder.Parent;
                        folder.Delete();
                        folder = parent;
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteToErrorLog(e.Message);
                }
            }
        }
    }
}
