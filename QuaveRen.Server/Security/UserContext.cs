namespace QuaveRen.Server.Security
{
	/// <summary>
	/// Represents current user context.
	/// </summary>
	public abstract class UserContext
	{
		// Gets all keys available in the context
		/// <summary>
		/// Gets an array of all keys available in the context.
		/// </summary>
		public abstract string[] Keys { get; }

		/// <summary>
		/// Gets the user context value stored by the specified key.
		/// </summary>
		/// <param name="key">Key to retrieve the value for.</param>
		/// <returns>Value stored with the specified key.</returns>
		public abstract string GetValue(string key);

		/// <summary>
		/// Attemts to retrieve multiple values stored under the specified key.
		/// </summary>
		/// <param name="key">Key to retrieve the values for.</param>
		/// <returns>Values stored with the specified key.</returns>
		public abstract string[] GetValues(string key);

		/// <summary>
		/// Provides ability to index into UserContext
		/// </summary>
		/// <param name="key">Key to retrieve the value for.</param>
		/// <returns>Value stored with the specified key.</returns>
		public string this[string key]
		{
			// Shorthand for GetValue. What a missing key yields, and whether lookup ignores case,
			// is decided by each subclass's GetValue. The indexer is read-only, so values cannot
			// be set through it.
			get { return GetValue(key); }
		}
	}
}
