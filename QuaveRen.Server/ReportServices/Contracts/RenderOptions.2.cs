/*
 * Render request: output extension and its settings, parameter values, report id and name, and
 * report type. JournalEntry and JournalEntryTemplate carry it as their Job.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaveRen.Server.Documents;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class RenderOptions
    {
        [DataMember]
        public string Extension { get; set; }

        [DataMember]
        public Dictionary<string, string> ExtensionSettings { get; set; }

        [DataMember]
        public ReportParameter[] ReportParameters { get; set; }
        
        [DataMember]
        public string ReportId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ReportType ReportType { get; set; }
    }
}
