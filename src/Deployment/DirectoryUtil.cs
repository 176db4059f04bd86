using System;
using System.IO;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Directory helpers for the clean-up after the last product is removed.
    /// </summary>
    public static class DirectoryUtil
    {
        /// <summary>
        /// Deletes the folder with everything in it. Attributes such as read-only are cleared first,
        /// because Directory.Delete refuses read-only files. A failure goes to the error log.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            try
            {
                foreach (string entry in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(entry, FileAttributes.Normal);
                }

                File.SetAttributes(path, FileAttributes.Normal);
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog(e.Message);
            }
        }
    }
}
