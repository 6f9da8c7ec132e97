#region Using directives

using System.ServiceModel;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Represents a resource identifier.
    /// Used for fetching document content.
    /// </summary>
    [MessageContract]
    public class ResourceKey
    {
        /// <summary>
        /// Resource type.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public ResourceType Type { get; set; }

        /// <summary>
        /// Resource identifier.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string Identifier { get; set; }
    }
}
