/*
 * Details of a journal entry: a primary URL, the exception detail if one is held, and the report
 * parameters used.
 */
using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts.Errors;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class JournalEntryDetails
    {
        [DataMember]
        public string PrimaryUrl { get; set; }

        [DataMember]
        public ExceptionDetail ExceptionDetails { get; set; }

        [DataMember]
        public ReportParameter[] ReportParameters { get; set; }
    }
}
