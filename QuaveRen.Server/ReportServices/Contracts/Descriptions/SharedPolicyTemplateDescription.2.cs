/*
 * Describes a shared policy template with its text and a ScheduleCount; GetStorageType maps it to
 * StorageType.SharedPolicyTemplate.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class SharedPolicyTemplateDescription : ItemDescription
    {
        [DataMember]
        public String DescriptionText { get; set; }

        [DataMember]
        public int ScheduleCount { get; set; }
    }
}
