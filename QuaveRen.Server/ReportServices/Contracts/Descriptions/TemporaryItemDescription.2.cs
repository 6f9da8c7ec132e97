/*
 * Describes a temporary uploaded item with its primary id, user and MIME type; GetStorageType maps
 * it to StorageType.UploadedFile.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class TemporaryItemDescription : ItemDescription
    {
        [DataMember]
        public string PrimaryId { get; set; }

        [DataMember]
        public string User { get; set; }

        [DataMember]
        public string MIMEType { get; set; }

        /// <summary>
        /// Has no DataMember, so it is left out of serialization and a deserialized instance holds
        /// DateTime's default value.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
    }
}
