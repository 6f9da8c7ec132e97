using System;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// Event args that contain the key, and RequestedItem (in response).
	/// </summary>
	public sealed class RequestItemByKeyEventArgs<TKey, TParameter> : EventArgs
	{
		/// <summary>
		/// The key is fixed when the args are created. A handler returns its answer through
		/// RequestedItem.
		/// </summary>
		private readonly TKey _key;

		/// <summary>
		/// Create the event args.
		/// </summary>
		/// <param name="key"></param>
		public RequestItemByKeyEventArgs(TKey key)
		{
			_key = key;
		}

		/// <summary>
		/// Gets the Key.
		/// </summary>
		public TKey Key
		{
			get
			{
				return _key;
			}
		}

		/// <summary>
		/// The Requested Item.
		/// </summary>
		public TParameter RequestedItem { get; set; }
	}
}
