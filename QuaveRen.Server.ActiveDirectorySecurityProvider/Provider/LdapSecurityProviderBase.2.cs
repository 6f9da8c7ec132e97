/*
 * Implements ISecurityProvider on top of an ILdapProvider, which connects when the object is
 * constructed. CreateToken checks the password and issues a ticket. Later token calls parse that
 * ticket and get the user's attributes and groups from the ticket itself, from a per-token cache,
 * or from a fresh lookup without a password. A map from LDAP attribute names to user-context key
 * names shapes the user and admin contexts. Roles are filtered by the user's group names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider
{
	abstract class LdapSecurityProviderBase : ISecurityProvider
	{
		#region Fields

		readonly LdapSettings _settings;
		readonly ILdapProvider _ldapProvider;
		readonly UserDataCache _userDataCache = new UserDataCache();
		readonly Dictionary<string, string> _attributeMap;
		volatile UserContextImpl _adminContext;

		#endregion

		protected LdapSecurityProviderBase(LdapSettings settings, SearchFacilityBase facility)
			: this(settings, new LdapProvider(facility))
		{
		}

		protected LdapSecurityProviderBase(LdapSettings settings, ILdapProvider ldapProvider)
		{
			if (settings == null)
				throw new ArgumentNullException("settings");
			if (ldapProvider == null)
				throw new ArgumentNullException("ldapProvider");

			_settings = settings;
			_ldapProvider = ldapProvider;

			// The three configured attributes first map to themselves, with duplicates removed
			// case-insensitively, and UserContextAttributes then override or add entries; cn,
			// displayName and mail plus {mail: Email} give keys cn, displayName and mail, with
			// mail renamed to Email.
			var attributes = new[] { settings.UserNameAttribute, settings.UserFriendlyNameAttribute, settings.UserMailAttribute }
				.Distinct(StringComparer.InvariantCultureIgnoreCase);
			_attributeMap = attributes.ToDictionary(x => x, x => x, StringComparer.InvariantCultureIgnoreCase);
			foreach (var mapping in settings.UserContextAttributes)
			{
				_attributeMap[mapping.Key] = mapping.Value;
			}
			// A connection failure here surfaces as a ProviderException from the constructor, so
			// no instance exists without a successful Initialize.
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
					throw new ProviderException(String.Format(SR.ExceptionText_UnableToConnectToHost, settings.ServerUrl), ex);
				}
			}
		}

		public string CreateToken(string username, string password, string custom)
		{
			if (String.IsNullOrEmpty(username))
				throw new ArgumentNullException("username");
			if (String.IsNullOrEmpty(password))
				throw new ArgumentNullException("password");

			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "CreateToken", username, "*", custom))
			{
				// This is the only path that passes a password and asks for it to be validated;
				// wrong credentials or any lookup error give null.
				var userData = GetUserData(username, password, true);
				if (userData == null)
					return null;

				bool hasUserData;
				// Create reports through hasUserData whether the data was embedded in the ticket.
				var token = SecurityTicket.Create(username, userData, out hasUserData);

				// Put UserData in cache only when it's not passed in in the ticket to not do double caching
				if (!hasUserData)
					_userDataCache.Add(token, userData);

				return token;
			}
		}

		public bool ValidateToken(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "ValidateToken", "*"))
			{
				// Only the ticket is parsed; the directory is not consulted.
				return SecurityTicket.Parse(token) != null;
			}
		}

		public void DisposeToken(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "DisposeToken", "*"))
			{
				_userDataCache.Remove(token);
			}
		}

		public IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "FilterRoles", "*", roles))
			{
				var userData = GetUserDataByToken(token);
				if (userData == null)
					return new IRole[0];

				var userRoles = userData.Groups;
				// Administrator is granted when any of the user's groups passes IsAdmin; every
				// other role needs a group of the same name, ignoring case, so groups [Sales]
				// against roles Administrator, Sales and HR keep only Sales unless Sales is an
				// admin group.
				bool isAdmin = userRoles != null && userRoles.Any(role => _settings.IsAdmin(role));
				// The Where result is lazy, so roles is enumerated after the trace block has
				// closed.
				return roles.Where(x =>
					"Administrator".Equals(x.Name, StringComparison.InvariantCultureIgnoreCase)
						? isAdmin
						: (userRoles != null && userRoles.Contains(x.Name, StringComparer.InvariantCultureIgnoreCase)));
			}
		}

		public UserDescription GetUserDescription(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetUserDescription", "*"))
			{
				var userData = GetUserDataByToken(token);
				return userData != null
					? new UserDescription
					{
						FriendlyUserName = userData.GetAttribute(_settings.UserFriendlyNameAttribute),
						Email = userData.GetAttribute(_settings.UserMailAttribute)
					}
					: default(UserDescription);
			}
		}

		public UserContext GetUserContext(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetUserContext", "*"))
			{
				var userData = GetUserDataByToken(token);
				return userData == null ? null : ToUserContext(userData);
			}
		}

		public UserContext GetAdminContext()
		{
			// no need to aquire lock for now as it guarantees only that read/write operation is atomic,
			// which of all threads see the last value is another thing (unless volatile is applied)
			if (_adminContext == null)
				_adminContext = GetAdminContextImpl();

			// The value is built on first use; concurrent first calls may each build one, and
			// callers receive Clone() rather than the cached instance.
			return _adminContext.Clone();
		}

		public IEnumerable<string> GetUserContextKeys()
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetUserContextKeys"))
			{
				// These are the mapped context key names, not the LDAP attribute names.
				return _attributeMap.Values.ToArray();
			}
		}

		public string GetCacheKeySalt(string token)
		{
			using (new MethodTraceBlock(DiagContext.Instance, GetType(), "GetCacheKeySalt", "*"))
			{
				// let exception fall out, caller would not call this method if no security provider is configured,
				// so I think it's fine
				var ctx = GetUserContext(token);
				if (ctx == null)
					return null;

				var buffer = new System.Text.StringBuilder();

				foreach (var key in ctx.Keys)
				{
					// Each key contributes one key=value line, in the order ctx.Keys gives them.
					buffer.Append(key).Append("=").AppendLine(ctx[key]);
				}

				return buffer.ToString();
			}
		}

		#region Internal Members

		/// <summary>
		/// Lookup order is the ticket's embedded data, then the cache, then a directory lookup
		/// without a password whose result is cached; an unparseable ticket or unknown user gives
		/// null.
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
				// The LDAP attribute names, the map's keys, are requested.
				return _ldapProvider.GetUserData(username, password, validatePassword, _attributeMap.Keys.ToArray());
			}
			catch (Exception ex)
			{
				// Every exception is logged and turned into null, so callers treat it as an
				// unknown user.
				DiagContext.Instance.TraceError("Unable to find user. {0}", ex);
				return null;
			}
		}

		UserContextImpl GetAdminContextImpl()
		{
			// The root user is looked up without a password; if that fails, the fallback context
			// has every key set to an empty string.
			var userData = GetUserData(_settings.RootUser, null, false);
			if (userData != null)
				return ToUserContext(userData);
			return GetDefaultAdminContext();
		}

		UserContextImpl GetDefaultAdminContext()
		{
			var attributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var key in GetUserContextKeys())
			{
				attributes.Add(key, "");
			}
			return new UserContextImpl(attributes);
		}

		UserContextImpl ToUserContext(UserData userData)
		{
			var attributes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var mapping in _attributeMap)
			{
				// Attributes the user lacks become empty strings, stored under the mapped context
				// key name.
				var value = userData.GetAttribute(mapping.Key) ?? "";
				attributes.Add(mapping.Value, value);
			}
			return new UserContextImpl(attributes);
		}

		#endregion
	}
}
