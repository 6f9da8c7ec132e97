/*
 * Defines the common serialized shape of stored server items, plus a lookup from each concrete
 * description type to its StorageType. KnownType attributes let DataContractSerializer carry the
 * derived descriptions through members typed as ItemDescription. DescriptionExt gives the same
 * lookup from an instance by its runtime type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Each subclass sent through an ItemDescription-typed member must appear here, or
    /// serialization fails for it.
    /// </summary>
    [KnownType(typeof(ReportDescription))]
    [KnownType(typeof(ReportVersionDescription))]
    [KnownType(typeof(ThemeDescription))]
    [KnownType(typeof(StyleDescription))]
    [KnownType(typeof(ResourceDescription))]
    [KnownType(typeof(TemporaryItemDescription))]
    [KnownType(typeof(SemanticModelDescription))]
    [KnownType(typeof(SemanticModelVersionDescription))]
    [KnownType(typeof(SharedPolicyTemplateDescription))]
    [KnownType(typeof(AssemblyDescription))]
    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class ItemDescription
    {
        public ItemDescription() { }
        /// <summary>
        /// The item identifier.
        /// </summary>
        [DataMember]
        public string Id { get; set; }
        /// <summary>
        /// The item name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// The item creation date and time.
        /// </summary>
        [DataMember]
        public DateTime CreationDate { get; set; }
		/// <summary>
		/// The item creator name.
		/// </summary>
		[DataMember]
		public string CreatedBy { get; set; }
		/// <summary>
		/// The item last modification date and time.
		/// </summary>
		[DataMember]
		public DateTime ModifiedDate { get; set; }
		/// <summary>
		/// The name of the last user who modified the item.
		/// </summary>
		[DataMember]
		public string ModifiedBy { get; set; }
        /// <summary>
        /// Operations available for the item.
        /// </summary>
        [DataMember]
        public byte Permissions { get; set; }

        public override string ToString()
        {
            // Null Id or Name prints as "<null>", and both dates are converted to local time
            // before formatting.
            return string.Format("{{Id: {0}; Name:{1}; CreationDate:{2}; ModifiedDate:{3};}}",
                Id ?? "<null>", Name ?? "<null>", CreationDate.ToLocalTime(), ModifiedDate.ToLocalTime());
        }

        /// <summary>
        /// Keys are exact types; a derived class of a listed type is not matched through its base.
        /// </summary>
        private static readonly IDictionary<Type, StorageType> StorageTypes =
            new Dictionary<Type, StorageType>
            {
                {typeof (SemanticModelDescription), StorageType.Smdl},
                {typeof (SemanticModelDraftDescription), StorageType.ModelDraft},
                {typeof (SemanticModelVersionDescription), StorageType.ModelVersion},
                {typeof (ReportDescription), StorageType.Report},
				{typeof (ReportVersionDescription), StorageType.ReportVersion},
				{typeof (ThemeDescription), StorageType.Theme},
				{typeof (StyleDescription), StorageType.Style},
				{typeof (ResourceDescription), StorageType.Resource},
                {typeof(TemporaryItemDescription), StorageType.UploadedFile},
				{typeof(SharedPolicyTemplateDescription), StorageType.SharedPolicyTemplate},
				{typeof(AssemblyDescription), StorageType.Assembly},
			};

        /// <summary>
        /// Null throws ArgumentNullException, and any type missing from the table throws
        /// ArgumentOutOfRangeException, including ItemDescription itself. Example:
        /// typeof(ReportDescription) returns StorageType.Report.
        /// </summary>
        public static StorageType GetStorageType(Type descriptionType)
        {
            if (descriptionType == null)
            {
                throw new ArgumentNullException("descriptionType");
            }

            StorageType result;
            if (!StorageTypes.TryGetValue(descriptionType, out result))
            {
                throw new ArgumentOutOfRangeException("descriptionType");
            }
            return result;
        }
    }

    [DataContract(Namespace = "http://schemas.datadynamics.com/quaverenserver")]
    public class AssemblyDescription : ItemDescription
    {
        public AssemblyDescription() { }
    }

    public static class DescriptionExt
    {
        /// <summary>
        /// Uses GetType rather than the static type, so a ReportDescription held in an
        /// ItemDescription variable still yields StorageType.Report.
        /// </summary>
        public static StorageType GetStorageType(this ItemDescription d)
        {
            if (d == null)
            {
                throw new ArgumentNullException("d");
            }
            return ItemDescription.GetStorageType(d.GetType());
        }
    }
}
