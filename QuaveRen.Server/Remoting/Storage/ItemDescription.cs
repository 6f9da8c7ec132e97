#region Using directives

using System.ServiceModel;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents an item description.
	/// </summary>
    [MessageContract(WrapperNamespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class ItemDescription
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemDescription"/> class.
        /// </summary>
        public ItemDescription() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemDescription"/> class.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="description">Description.</param>
        public ItemDescription(StorageType type, Description description)
        {
            // Neither argument is checked. Unlike ItemDataWithDescription, the description here is
            // the body member rather than a header, because no stream occupies the body.
            this.Type = type;
            this.Description = description;
        }

		#region Public properties

		/// <summary>
		/// Gets or sets the item storage type.
		/// </summary>
        [MessageHeader(MustUnderstand = true)]
        public StorageType Type { get; set; }

		/// <summary>
		/// Gets or sets the item description.
		/// </summary>
        [MessageBodyMember(Order = 1)]
        public Description Description { get; set; }
        
		#endregion Public properties
	}
}
