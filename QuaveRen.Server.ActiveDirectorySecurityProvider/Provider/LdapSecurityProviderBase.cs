using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.Security;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider 
{
	/// <summary>
	/// An instance of <see cref="ISecurityProvider"/> that retrieves users information from an LDAP directory.
	/// </summary>
	internal abstract class LdapSecurityProviderBase : ISecurityProvider
	{
		/// <summary>
		/// Creates a provider that uses the specified search facility.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="facility"></param>
		protected LdapSecurityProviderBase(LdapSettings settings, SearchFacilityBase facility)
			: this(settings, new LdapProvider(facility)) { }

		private readonly UserDataCache _userDataCache = new UserDataCache();
		private readonly LdapSettings _settings;
		private readonly ILdapProvider _ldapProvider;
		private readonly Dictionary<string, string> _attributeMap;
		private UserContextImpl _adminContext;

		protected LdapSecurityProviderBase(LdapSettings settings, ILdapProvider ldapProvider)
		{
			if (settings == null)
				throw new ArgumentNullException("settings");

			if (ldapProvider == null)
				throw new ArgumentNullException("ldapProvider");

			_settings = settings;
			_ldapProvider = ldapProvider;

			// This maps directory attribute names to user context keys. The name, friendly-name
			// and mail attributes map to themselves, and Distinct stops ToDictionary throwing when
			// two of them are equal. Configured context attributes are added next and may override
			// these. Example: {"department":"Dept"} adds department→Dept.
			_attributeMap = new[] { settings.UserNameAttribute, settings.UserFriendlyNameAttribute, settings.UserMailAttribute }
				.Distinct(StringComparer.InvariantCultureIgnoreCase)
				.ToDictionary(x => x, x => x, StringComparer.InvariantCultureIgnoreCase);

			foreach (var item in settings.UserContextAttributes)
			{
				_attributeMap[item.Key] = item.Value;
			}

			// The connection is made during construction. A failure is rethrown as
			// ProviderException, so the constructor fails.
			Initialize(_settings);
		}

		void Initialize(LdapSettings settings)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "Initialize"))
			{
				try
				{
					_ldapProvider.Initialize(settings.ServerUrl, settings.RootUser, settings.RootPassword);
				}
				catch (Exception ex)
				{
					throw new ProviderException(string.Format(SR.ExceptionText_UnableToConnectToHost, settings.ServerUrl), ex);
				}
			}
		}

		/// <summary>
		/// Creates an authentication token for the specified user.
		/// </summary>
		/// <param name="username">The username.</param>
		/// <param name="password">The password.</param>
		/// <param name="custom">Reserved for future use.</param>
		/// <returns>The authentication token.</returns>
		public string CreateToken(string username, string password, string custom)
		{
			if (string.IsNullOrEmpty(username))
				throw new ArgumentNullException("username");

			if (string.IsNullOrEmpty(password))
				throw new ArgumentNullException("password");

			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "CreateToken", username, "*", custom))
			{
				// The password is checked here. A wrong password, an unknown user or a lookup
				// error all produce a null token rather than an exception.
				var userData = GetUserData(username, password, true);
				if (userData == null)
					return null;

				bool isCached;
				var token = SecurityTicket.Create(username, userData, out isCached);

				// Only tokens without embedded user data need the server-side cache.
				// GetUserDataByToken reads from it.
				if (!isCached)
					_userDataCache.Add(token, userData);

				return token;
			}
		}

		/// <summary>
		/// Verifies that the user described by the specified token exists.
		/// </summary>
		/// <param name="token">The authentication token.</param>
		/// <returns>The method returns <c>true</c> if the user exists; otherwise, <c>false</c>.</returns>
		public bool ValidateToken(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "ValidateToken", "*"))
			{
				
				// This only checks that the token decrypts and parses. The directory is not
				// queried.
				return SecurityTicket.Parse(token) != null;
			}
		}

		/// <summary>
		/// Deletes all resources associated with the specified token.
		/// </summary>
		/// <param name="token">The token.</param>
		public void DisposeToken(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "DisposeToken", "*"))
			{
				// This removes only server-side cached data. It has no effect for tokens that
				// carry their data inside.
				_userDataCache.Remove(token);
			}
		}

		/// <summary>
		/// Returns the specified roles that have been granted to the specified user (described by the token).
		/// </summary>
		/// <param name="token"></param>
		/// <param name="roles"></param>
		public IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "FilterRoles", "*", roles))
			{
				var userData = GetUserDataByToken(token);
				if (userData == null)
					return new IRole[0];

				var userRoles = userData.Groups;
				// Evaluation is deferred, so the filter runs after the exit trace. Administrator
				// is granted when any group passes IsAdmin. Other roles need a group with the same
				// name, ignoring case.
				var isAdmin = userRoles != null && userRoles.Any(role => _settings.IsAdmin(role));

				return roles.Where(x => "Administrator".Equals(x.Name, StringComparison.InvariantCultureIgnoreCase)
					? isAdmin
					: userRoles != null && userRoles.Contains(x.Name, StringComparer.InvariantCultureIgnoreCase));
			}
		}

		/// <summary>
		/// Returns information about the user described by the specified token.
		/// </summary>
		/// <returns>A <see cref="UserDescription"/> structure that contains the user information.</returns>
		public UserDescription GetUserDescription(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetUserDescription", "*"))
			{
				var data = GetUserDataByToken(token);

				// An unknown token gives an empty description, not null.
				return data == null
					? new UserDescription()
					: new UserDescription
					{
						FriendlyUserName = data.GetAttribute(_settings.UserFriendlyNameAttribute),
						Email = data.GetAttribute(_settings.UserMailAttribute)
					};
			}
		}

		/// <summary>
		/// Returns the user context for the user described by the token.
		/// </summary>
		/// <returns>The user context or <c>null</c>.</returns>
		public UserContext GetUserContext(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetUserContext", "*"))
			{
				var userData = GetUserDataByToken(token);
				return userData == null
					? null
					: ToUserContext(userData);
			}
		}

		/// <summary>
		/// Returns the admin context for embedded authentication.
		/// </summary>
		public UserContext GetAdminContext()
		{
			// The admin context is built once and reused. Each caller gets a clone so the stored
			// instance cannot be changed.
			if (_adminContext == null)
				_adminContext = GetAdminContextImpl();

			return _adminContext.Clone();
		}

		/// <summary>
		/// Gets all unique user context keys associated with all tokens
		/// </summary>
		/// <returns></returns>
		public IEnumerable<string> GetUserContextKeys()
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetUserContextKeys"))
			{
				// These are the context keys (map values), not the directory attribute names.
				return _attributeMap.Values.ToArray();
			}
		}

		/// <summary>
		/// Returns the salt for the cache key.
		/// </summary>
		/// <param name="token"></param>
		/// <returns></returns>
		public string GetCacheKeySalt(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetCacheKeySalt", "*"))
			{
				var userContext = GetUserContext(token);
				if (userContext == null)
					return null;

				var sb = new StringBuilder();
				foreach (var key in userContext.Keys)
				{
					// Each key produces one "key=value" line, for example "mail=a@b" followed by
					// Environment.NewLine.
					sb.Append(key).Append("=").AppendLine(userContext[key]);
				}

				return sb.ToString();
			}
		}

		/// <summary>
		/// Lookup order is the data embedded in the token, then the server cache, then the
		/// directory without a password. A directory hit is cached under the token.
		/// </summary>
		internal UserData GetUserDataByToken(string token)
		{
			var ticket = SecurityTicket.Parse(token);
			if (ticket == null)
				return null;

			if (ticket.UserData != null)
				return ticket.UserData;

			var userData = _userDataCache.Get(token);
			if (userData != null)
				return userData;

			userData = GetUserData(ticket.UserName, null, false);
			if (userData != null)
				_userDataCache.Add(token, userData);

			return userData;
		}

		UserData GetUserData(string username, string password, bool validatePassword)
		{
			try
			{
				// Only the mapped attribute names are requested. Any failure is logged and returns
				// null, so it looks like an unknown user.
				return _ldapProvider.GetUserData(username, password, validatePassword, _attributeMap.Keys.ToArray());
			}
			catch (Exception ex)
			{
				DiagContext.Instance.TraceError("Unable to find user. {0}", ex);
				return null;
			}
		}

		UserContextImpl GetAdminContextImpl()
		{
			// If the root user cannot be read, the fallback is a context with every key set to "".
			var userData = GetUserData(_settings.RootUser, null, false);
			return userData != null
				? ToUserContext(userData)
				: GetDefaultAdminContext();
		}

		UserContextImpl GetDefaultAdminContext()
		{
			var attrs = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			foreach (var key in GetUserContextKeys())
			{
				attrs.Add(key, "");
			}

			return new UserContextImpl(attrs);
		}

		UserContextImpl ToUserContext(UserData userData)
		{
			var attrs = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			foreach (var item in _attributeMap)
			{
				// Missing attributes become "" so every context key is always present.
				var value = userData.GetAttribute(item.Key) ?? "";
				attrs.Add(item.Value, value);
			}

			return new UserContextImpl(attrs);
		}
	}
}
