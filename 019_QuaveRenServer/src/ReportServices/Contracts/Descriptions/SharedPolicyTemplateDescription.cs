using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class SharedPolicyTemplateDescription : ItemDescription
    {
        public SharedPolicyTemplateDescription(){}
        [DataMember]
        public string DescriptionText { get; set; }

        /// <summary>
        /// This is not a data member. It is never serialized and reads as 0 on the receiving side.
        /// </summary>
        public int ScheduleCount { get; set; }
    }
}
