#region Using directives

using System.ServiceModel;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents an item description list.
	/// </summary>
    [MessageContract(WrapperNamespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class ItemDescriptionList
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="ItemDescriptionList"/> class.
        /// </summary>
        public ItemDescriptionList() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemDescriptionList"/> class.
        /// </summary>
        /// <param name="items">Items.</param>
        public ItemDescriptionList(Description[] items)
        {
            // The array is stored as given and not copied, so later changes made by the caller are
            // visible; null is accepted.
            this.Items = items;
        }

		#region Public properties

		/// <summary>
		/// Gets or sets the item descriptions.
		/// </summary>
        [MessageBodyMember]
        public Description[] Items { get; set; }
        
		#endregion Public properties
	}
}
