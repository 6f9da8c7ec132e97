using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using QuaveRen.Server.Documents;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    /// <summary>
    /// Represents a storage item description.
    /// </summary>
    /// <remarks>The class is used for transferring a storage item description between a client and a server.</remarks>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    [KnownType(typeof(ReportDescription))]
    [KnownType(typeof(ReportVersionDescription))]
    [KnownType(typeof(SemanticModelDescription))]
    [KnownType(typeof(SemanticModelVersionDescription))]
    [KnownType(typeof(StyleDescription))]
    [KnownType(typeof(ThemeDescription))]
    [KnownType(typeof(TemporaryItemDescription))]
    [KnownType(typeof(SharedPolicyTemplateDescription))]
    [KnownType(typeof(ResourceDescription))]
    [KnownType(typeof(AssemblyDescription))]
    public class ItemDescription
    {
        /// <summary>
        /// Gets or sets an item id.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets a name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a creation date.
        /// </summary>
        [DataMember]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Gets or sets a creator.
        /// </summary>
        [DataMember]
        public string CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets a modified date.
        /// </summary>
        [DataMember]
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Gets or sets a modifier.
        /// </summary>
        [DataMember]
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets a value indicating what actions the current user can do with the item.
        /// </summary>
        [DataMember]
        public byte Permissions { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="ItemDescription"/>.
        /// </summary>
        /// <returns>
        /// Returns a <see cref="System.String"/> that represents current object.
        /// </returns>
        public override string ToString()
        {
            // Null ids and names print as "<null>". Dates pass through ToLocalTime, which treats a
            // DateTime of Unspecified kind as UTC, so the output depends on the machine's time
            // zone.
            return string.Format(
                "{{Id: {0}; Name:{1}; CreationDate:{2}; ModifiedDate:{3};}}",
                Id ?? "<null>",
                Name ?? "<null>",
                CreationDate.ToLocalTime(),
                ModifiedDate.ToLocalTime());
        }

        /// <summary>
        /// Each description type maps to exactly one storage type. A new description subclass needs
        /// an entry here, or GetStorageType throws for it.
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
                                                               { typeof(AssemblyDescription), StorageType.Assembly },
                                                           };

        /// <summary>
        /// Takes a Type rather than an instance, so callers can resolve a storage type before they
        /// have a description object.
        /// </summary>
        public static StorageType GetStorageType(Type descriptionType)
        {
            if (descriptionType == null)
            {
                throw new ArgumentNullException("descriptionType");
            }

            StorageType type;
            // The lookup uses the exact type. A subclass of a listed type with no entry of its own
            // falls through to the exception.
            if (StorageTypes.TryGetValue(descriptionType, out type))
            {
                return type;
            }

            // An unlisted type throws instead of getting a default, so a missing entry surfaces
            // here rather than as a wrong storage type.
            throw new ArgumentOutOfRangeException("descriptionType");
        }
    }
}
