/*
 * Serialized by member name in the storage contract namespace, so renaming or removing a member
 * breaks peers that send the old name.
 */
#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
    /// <summary>
    /// Kinds of items the storage service keeps.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public enum StorageType
    {
        [EnumMember] SemanticModel,
        [EnumMember] SemanticModelDraft,
        [EnumMember] SemanticModelVersion,
        [EnumMember] Report,
        [EnumMember] EmbeddedResource
    }
}
