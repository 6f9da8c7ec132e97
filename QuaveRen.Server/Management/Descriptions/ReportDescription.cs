/*
 * Carries a report's metadata on top of the shared ItemDescription fields and fixes its storage
 * kind to report.
 */
using QuaveRen.Server.Remoting.Storage;
using System;

namespace QuaveRen.Server.Management.Descriptions
{
    public class ReportDescription : ItemDescription
    {
        /// <summary>
        /// Read-only and constant, so every instance of this type reports StorageType.Report.
        /// </summary>
        public override StorageType Storage
        {
            get { return StorageType.Report; }
        }
        public ReportType Type { get; set; }
        public int Version { get; set; }
        public string Description { get; set; }
        public string ModelId { get; set; }
        /// <summary>
        /// Nullable, so a report may have no model version.
        /// </summary>
        public int? ModelVersion { get; set; }
        public string ModelName { get; set; }
        public int? ThemeId { get; set; }
        public bool IsParametrized { get; set; }
        /// <summary>
        /// Links run both ways: reports that include this one, and subreports it includes.
        /// </summary>
        public string[] MasterReportIds { get; set; }
        public string[] SubreportIds { get; set; }
        public string AssemblyResourceId { get; set; }
    }
}
