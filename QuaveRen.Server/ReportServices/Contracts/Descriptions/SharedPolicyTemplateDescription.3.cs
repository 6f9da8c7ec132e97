/*
 * Item description for a shared policy template, adding a free-text description and a schedule
 * count to the common item fields.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class SharedPolicyTemplateDescription : ItemDescription
    {
        public SharedPolicyTemplateDescription(){}
        [DataMember]
        public string DescriptionText { get; set; }

        [DataMember]
        public int ScheduleCount { get; set; }
    }
}
