using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a shared policy template description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class SharedPolicyTemplateDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets a template description string containing frinedly name and a short description.
        /// </summary>
        [DataMember]
        public string DescriptionText { get; set; }

        /// <summary>
        /// Gets or sets a count of shared policies associated with the template.
        /// </summary>
        [DataMember]
        public int ScheduleCount { get; set; }
    }
}
