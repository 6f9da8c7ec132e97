using System;

using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
	/// <summary>
	/// Temporary document to be removed as soon as the load ends or expiration date is over.
	/// </summary>
	public sealed class TemporaryDocument : Document
	{
		/// <summary>
		/// Optional string to make initial selection from the temporary storage area.
		/// </summary>
		public string PrimaryId
		{
			// May stay null, since the property is optional and unchecked.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets identifier of a user that document is being stored to.
		/// </summary>
		public string User
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a MIME type of content.
		/// </summary>
		public string MimeType
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets expiration date of a temporary document.
		/// </summary>
		public DateTime ExpirationDate
		{
			// Not validated; if never set it stays DateTime.MinValue, and its Kind is not fixed
			// here, so callers must agree on local or UTC time.
			get;
			set;
		}
	}
}
