using System;

namespace QuaveRen.Server.Management {

	/// <summary>
	/// Provides data for LoadRequested event.
	/// </summary>
	public sealed class RequestItemByKeyEventArgs<TKey, TParameter> : EventArgs {
		readonly TKey _key;

		/// <summary>
		/// Initializes a new instance of request event.
		/// </summary>
		public RequestItemByKeyEventArgs( TKey key ) {
			_key = key;
		}

		/// <summary>
		/// Gets a key of requested item.
		/// </summary>
		public TKey Key {
			get { return _key; }
		}

		/// <summary>
		/// Gets or sets a value of requested item.
		/// </summary>
		public TParameter RequestedItem { get; set; }
	}
}
