using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace="http://schemas.datadynamics.com/quaverenserver")]
    public class TemporaryItemDescription : ItemDescription
    {
        /// <summary>
        /// Describes an uploaded file, mapped to StorageType.UploadedFile. PrimaryId is kept
        /// separate from the inherited Id.
        /// </summary>
        public TemporaryItemDescription(){}
        /// <summary>
        /// Primary identifier of the item.
        /// </summary>
        [DataMember]
        public string PrimaryId
        {
            get;
            set;
        }
        /// <summary>
        /// The user who created the uploaed item.
        /// </summary>
        [DataMember]
        public string User
        {
            get;
            set;
        }
        /// <summary>
        /// The MIME type of uploaded item.
        /// </summary>
        [DataMember]
        public string MIMEType
        {
            get;
            set;
        }
        /// <summary>
        /// The expiration date of the item.
        /// </summary>
        public DateTime ExpirationDate
        {
            // ExpirationDate has no DataMember, so it is not serialized. Receivers see
            // default(DateTime).
            get;
            set;
        }
    }
}
