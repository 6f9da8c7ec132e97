#region Using directives

using System.ServiceModel;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Describes an item.
	/// </summary>
    [MessageContract(WrapperNamespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class ItemIdentifier
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemIdentifier"/> class.
        /// </summary>
        public ItemIdentifier() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemIdentifier"/> class.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="type">Type.</param>
        public ItemIdentifier(string id, StorageType type)
        {
            // Neither argument is checked. Both values are MustUnderstand headers, and the message
            // carries no body member.
            this.Id = id;
            this.Type = type;
        }

		#region Public properties

		/// <summary>
		/// Gets or sets the item storage type.
		/// </summary>
        [MessageHeader(MustUnderstand = true)]
        public StorageType Type { get; set; }

		/// <summary>
		/// Gets or sets the item identifier.
		/// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string Id { get; set; }
        
		#endregion Public properties
	}
}
