#region Using directives

using System;
using System.IO;
using System.ServiceModel;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents an item identifier and its contents.
	/// </summary>
    [MessageContract(WrapperNamespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class ItemData
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemData"/> class.
        /// </summary>
        public ItemData() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemData"/> class.
        /// </summary>
        /// <param name="id">ID.</param>
        /// <param name="type">Type.</param>
        /// <param name="data">Contents.</param>
        public ItemData(String id, StorageType type, Stream data)
        {
            // No argument is checked here, unlike ResourceData. Type and Id are MustUnderstand
            // headers and Data is the body stream, so a null stream or id goes on to the
            // serializer unchanged.
            this.Id = id;
            this.Type = type;
            this.Data = data;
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
        public String Id { get; set; }

		/// <summary>
		/// Gets or sets the item contents.
		/// </summary>
        [MessageBodyMember(Order = 1)]
        public Stream Data { get; set; }
        
		#endregion Public properties
	}
}
