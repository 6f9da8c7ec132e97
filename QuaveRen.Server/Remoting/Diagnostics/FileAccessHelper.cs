/*
 * Probes access by actually opening the file, so the answer reflects the process's rights at that
 * moment.
 */
using System;
using System.IO;

namespace QuaveRen.Server.Remoting.Diagnostics
{
    /// <summary>
    /// Whether the running process may read or write a file.
    /// </summary>
    public static class FileAccessHelper
    {
        public static bool IsReadable(FileInfo file)
        {
            return CanOpen(file, FileAccess.Read);
        }

        public static bool IsWritable(FileInfo file)
        {
            return CanOpen(file, FileAccess.Write);
        }

        private static bool CanOpen(FileInfo file, FileAccess access)
        {
            try
            {
                // FileMode.Open neither creates nor truncates, FileShare.ReadWrite tolerates other
                // open handles, and a missing file throws FileNotFoundException, an IOException,
                // which gives false.
                using (file.Open(FileMode.Open, access, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
