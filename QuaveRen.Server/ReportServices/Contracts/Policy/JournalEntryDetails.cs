using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Policy
{
    /// <summary>
    /// Detailed information for the journal entry.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class JournalEntryDetails
    {
        /// <summary>
        /// Gets or sets a primary (main) Url of the request, if any.
        /// </summary>
        [DataMember]
        public string PrimaryUrl { get; set; }

        /// <summary>
        /// Gets or sets the details of the exception occured when differed request has been processed.
        /// </summary>
        [DataMember]
        public ExceptionDetail ExceptionDetails { get; set; }

        /// <summary>
        /// Gets or sets resolved report parameters within the origin <see cref="QuaveRen.Server.ReportServices.Contracts.RenderOptions"/>.
        /// </summary>
        [DataMember]
        public ReportParameter[] ReportParameters { get; set; }
    }
}
