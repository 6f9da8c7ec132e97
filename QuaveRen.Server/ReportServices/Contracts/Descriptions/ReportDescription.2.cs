/*
 * Describes a stored report for clients: version, report type, text and last change comment,
 * linked model, theme, links to master reports and subreports, and an assembly resource with a
 * class name. ToString adds a read-only flag worked out from the inherited permission byte.
 */
using System;
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class ReportDescription : ItemDescription
    {
        [DataMember]
        public int Version { get; set; }

        [DataMember]
        public ReportType ReportType { get; set; }

        [DataMember]
        public String Description { get; set; }

        [DataMember]
        public String LastChangeComment { get; set; }

        [DataMember]
        public String ModelId { get; set; }

        [DataMember]
        public String ModelName { get; set; }

        [DataMember]
        public int ModelVersion { get; set; }

        /// <summary>
        /// Permission byte of the linked model, kept apart from the report's own inherited
        /// Permissions.
        /// </summary>
        [DataMember]
        public byte ModelPermissions { get; set; }

        [DataMember]
        public bool IsBroken { get; set; }

        [DataMember]
        public bool IsParametrized { get; set; }

        [DataMember]
        public string ThemeId { get; set; }

        /// <summary>
        /// Links to master reports and subreports by id; neither array is set here, so each is null
        /// until filled.
        /// </summary>
        [DataMember]
        public string[] MasterReportIds { get; set; }

        [DataMember]
        public string[] SubreportIds { get; set; }

        [DataMember]
        public string AssemblyResourceId { get; set; }

        [DataMember]
        public string ClassName { get; set; }

        /// <summary>
        /// Read-only is computed, not stored: it is true when the Write bit of Permissions is
        /// clear. For example, Permissions 0 prints IsReadOnly:True.
        /// </summary>
        public override string ToString()
        {
            var isReadOnly = ((this.Permissions & (byte)Permission.Write) == 0);
            return String.Format("{{Id: {0}; Name:{1}; CreationDate:{2}; ModifiedDate:{3}; IsReadOnly:{4}; ReportType:{5}; IsParametrized:{6}}}",
                Id ?? "<null>", Name ?? "<null>", CreationDate.ToLocalTime(), ModifiedDate.ToLocalTime(), isReadOnly, ReportType, IsParametrized);
        }
    }
}
