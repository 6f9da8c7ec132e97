using System;
using System.Web.Security;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider 
{
	/// <summary>
	/// Represents a Forms Authentication token.
	/// </summary>
	internal sealed class SecurityTicket
	{
		const bool CacheUserData = true;

		readonly string _userName;
		readonly UserData _userData;

		SecurityTicket(string username, UserData userData)
		{
			_userName = username;
			_userData = userData;
		}

		/// <summary>
		/// The user name.
		/// </summary>
		public string UserName
		{
			get { return _userName; }
		}

		/// <summary>
		/// The attached user description.
		/// </summary>
		public UserData UserData
		{
			get { return _userData; }
		}

		/// <summary>
		/// Creates an authentication token.
		/// </summary>
		public static string Create(string username, UserData userData, out bool isCached)
		{
			var userDataString = userData != null
				? userData.Serialize()
				: "";

			var token = CreateInternal(username, userDataString);
			// A token longer than 4096 characters with the user data inside is issued again
			// without it. isCached then comes back false, and the caller must keep the data on the
			// server.
			if ( token != null && token.Length <= 4096 )
			{
				isCached = true;
				return token;
			}

			isCached = false;
			return CreateInternal(username, "");
		}

		static string CreateInternal(string username, string userDataString)
		{
			// Ticket version 2 is persistent and expires 30 days after issue. The serialized user
			// data travels encrypted inside the ticket.
			return FormsAuthentication.Encrypt(
				new FormsAuthenticationTicket(2, username, DateTime.Now, DateTime.Now.AddDays(30.0), true, userDataString));
		}

		/// <summary>
		/// Creates an <see cref="SecurityTicket"/> instance by parsing a serialized authentication token.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		public static SecurityTicket Parse(string s)
		{
			// Null or empty input, and any decrypt or parse failure, all return null. Callers
			// treat null as an invalid token rather than catching exceptions.
			if ( string.IsNullOrEmpty(s) )
				return null;

			try
			{
				var ticket = FormsAuthentication.Decrypt(s);
				if ( ticket == null )
				{
					DiagContext.Instance.TraceWarning("Unable to decrypt token.");
					return null;
				}

				var userData = UserData.Deserialize(ticket.Name, ticket.UserData);
				return new SecurityTicket(ticket.Name, userData);
			}
			catch (Exception ex)
			{
				DiagContext.Instance.TraceWarning("Unable to decrypt token. {0}", ex);
				return null;
			}
		}
	}
}
