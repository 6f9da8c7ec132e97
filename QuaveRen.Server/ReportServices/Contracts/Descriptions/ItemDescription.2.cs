/*
 * Defines the shared data-contract shape of stored items (id, name, creation and change stamps,
 * and a permission byte) and the lookup from a description's runtime type to its StorageType. The
 * KnownType list on the base lets the serializer accept the listed subclasses where
 * ItemDescription is declared. DescriptionExt.GetStorageType passes an instance's runtime type to
 * the static lookup, so both routes read one table. AssemblyDescription adds no members; its own
 * type is the key that selects StorageType.Assembly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    [KnownType(typeof(ReportDescription))]
    [KnownType(typeof(ReportVersionDescription))]
    [KnownType(typeof(SemanticModelDescription))]
    [KnownType(typeof(SemanticModelVersionDescription))]
    [KnownType(typeof(TemporaryItemDescription))]
    [KnownType(typeof(StyleDescription))]
    [KnownType(typeof(ThemeDescription))]
    [KnownType(typeof(ResourceDescription))]
    [KnownType(typeof(SharedPolicyTemplateDescription))]
    [KnownType(typeof(AssemblyDescription))]
    public class ItemDescription
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime CreationDate { get; set; }

        [DataMember]
        public string CreatedBy { get; set; }

        [DataMember]
        public DateTime ModifiedDate { get; set; }

        [DataMember]
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Permission bits packed in a byte; ReportDescription.ToString tests the Write bit of this
        /// value.
        /// </summary>
        [DataMember]
        public byte Permissions { get; set; }

        /// <summary>
        /// Braces are doubled so they print literally, a null Id or Name prints as &lt;null&gt;,
        /// and dates pass through ToLocalTime, which leaves Local-kind values alone and treats
        /// others as UTC. Example: Id "a1" and Name null give "{Id: a1; Name:&lt;null&gt;; ...}".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{{Id: {0}; Name:{1}; CreationDate:{2}; ModifiedDate:{3};}}",
                Id ?? "<null>", Name ?? "<null>", CreationDate.ToLocalTime(), ModifiedDate.ToLocalTime());
        }

        /// <summary>
        /// Looks up the exact type in StorageTypes, so a subclass of a listed type, or
        /// ItemDescription itself, is not found and throws ArgumentOutOfRangeException.
        /// </summary>
        public static StorageType GetStorageType(Type descriptionType)
        {
            if (descriptionType == null)
            {
                throw new ArgumentNullException("descriptionType");
            }

            StorageType type;
            if (StorageTypes.TryGetValue(descriptionType, out type))
            {
                return type;
            }

            throw new ArgumentOutOfRangeException("descriptionType");
        }

        /// <summary>
        /// Table keyed by exact description type, filled by the type initializer before
        /// GetStorageType first runs. A new description class needs an entry here or its lookup
        /// throws.
        /// </summary>
        private static readonly IDictionary<Type, StorageType> StorageTypes = new Dictionary<Type, StorageType>
        {
            { typeof(SemanticModelDescription), StorageType.Smdl },
            { typeof(SemanticModelDraftDescription), StorageType.ModelDraft },
            { typeof(SemanticModelVersionDescription), StorageType.ModelVersion },
            { typeof(ReportDescription), StorageType.Report },
            { typeof(ReportVersionDescription), StorageType.ReportVersion },
            { typeof(ThemeDescription), StorageType.Theme },
            { typeof(StyleDescription), StorageType.Style },
            { typeof(ResourceDescription), StorageType.Resource },
            { typeof(TemporaryItemDescription), StorageType.UploadedFile },
            { typeof(SharedPolicyTemplateDescription), StorageType.SharedPolicyTemplate },
            { typeof(AssemblyDescription), StorageType.Assembly }
        };
    }

    /// <summary>
    /// Has no members of its own; only its type matters, as the key that selects
    /// StorageType.Assembly in the table.
    /// </summary>
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class AssemblyDescription : ItemDescription
    {

    }

    public static class DescriptionExt
    {
        /// <summary>
        /// Uses GetType, the runtime type, so a ReportDescription held in an ItemDescription
        /// variable still resolves to StorageType.Report.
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
