#region Using directives

using System.IO;
using System.ServiceModel;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents an item description and its contents.
	/// </summary>
    [MessageContract(WrapperNamespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class ItemDataWithDescription
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemDataWithDescription"/> class.
        /// </summary>
        public ItemDataWithDescription() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemDataWithDescription"/> class.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="description">Description.</param>
        /// <param name="data">Contents.</param>
        public ItemDataWithDescription(StorageType type, Description description, Stream data)
        {
            // Nothing is validated. The whole Description travels as a MustUnderstand header, so
            // its derived type must be one of the known types declared on Description, while the
            // contents go in the body as a stream.
            this.Type = type;
            this.Description = description;
            this.Data = data;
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
        [MessageHeader(MustUnderstand = true)]
        public Description Description { get; set; }

		/// <summary>
		/// Gets or sets the item contents.
		/// </summary>
        [MessageBodyMember(Order = 1)]
        public Stream Data { get; set; }
        
		#endregion Public properties
	}
}
