namespace QuaveRen.Server.Security
{
	/// <summary>
	/// Represents user in a security provider.
	/// </summary>
	public struct UserDescription
	{
		/// <summary>
		/// Gets the friendly user name of security provider's user identifier. It can be used to provide wider access to the user name instead of local identifier.
		/// </summary>
		public string FriendlyUserName { get; set; }

		/// <summary>
		/// Gets or sets user email address.
		/// </summary>
		public string Email { get; set; }

		/// <summary>
		/// Gets user key. It's value is in the content of Key.
		/// </summary>
		public string Key { get; set; }
	}
}
