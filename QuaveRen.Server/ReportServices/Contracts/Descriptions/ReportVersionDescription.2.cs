/*
 * Describes one saved version of a report and points back to the report through ReportId. It
 * repeats much of ReportDescription (type, model link, theme, master and subreport links, assembly
 * resource) but has a per-version Comment in place of description text, model name and model
 * permissions.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ReportVersionDescription : ItemDescription
    {
        /// <summary>
        /// Id of the owning report, held alongside the inherited Id of this version item.
        /// </summary>
        [DataMember]
        public String ReportId { get; set; }

        [DataMember]
        public int Version { get; set; }

        [DataMember]
        public ReportType ReportType { get; set; }

        [DataMember]
        public String Comment { get; set; }

        [DataMember]
        public String ModelId { get; set; }

        [DataMember]
        public int ModelVersion { get; set; }

        [DataMember]
        public bool IsParametrized { get; set; }

        [DataMember]
        public string ThemeId { get; set; }

        [DataMember]
        public string[] MasterReportIds { get; set; }

        [DataMember]
        public string[] SubreportIds { get; set; }

        [DataMember]
        public string AssemblyResourceId { get; set; }
    }
}
