/*
 * Holds settable values: a REST server port, the SiteDirectoy folder and a storage file.
 */
using System.IO;

namespace QuaveRen.Server.Controller
{
    public class ReportServerConfiguration
    {
        public int RestServerPort { get; set; }
        public DirectoryInfo SiteDirectoy { get; set; }
        public FileInfo StorageFile { get; set; }
    }
}
