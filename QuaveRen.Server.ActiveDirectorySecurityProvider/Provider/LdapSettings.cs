using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider
{
  internal abstract class LdapSettings
  {
    /// <summary>
    /// Used as the default when the admin group setting is missing or empty, and as the last
    /// fallback in IsAdmin.
    /// </summary>
    internal const string DefaultAdminGroup = "Administrator";
    internal const string PropertyServerUrl = "LDAP Server URL";
    internal const string PropertyRootUser = "LDAP Admin User";
    internal const string PropertyRootPassword = "LDAP Admin Password";
    internal const string PropertyAdminGroups = "ARS Admin Groups";

    private readonly IDictionary<string, string> _settings;
    private string _serverUrl;

    protected LdapSettings(IDictionary<string, string> settings)
    {
      _settings = settings;
    }

    /// <summary>
    /// A key that is present but has an empty value returns defaultValue, just like an absent key.
    /// </summary>
    protected string GetSetting(string key, string defaultValue)
    {
      string value;
      if (!_settings.TryGetValue(key, out value) || string.IsNullOrEmpty(value))
      {
        return defaultValue;
      }

      return value;
    }

    protected string GetRequiredSetting(string key)
    {
      string value = GetSetting(key, null);
      if (string.IsNullOrEmpty(value))
      {
        throw new ProviderException(string.Format(SR.ExceptionText_SettingIsRequired, key));
      }

      return value;
    }

    public string ServerUrl
    {
      get
      {
        // Worked out on the first read and kept in _serverUrl for later reads.
        if (_serverUrl == null)
        {
          _serverUrl = GetRequiredSetting(PropertyServerUrl).Trim();

          Uri url;
          if (!Uri.TryCreate(_serverUrl, UriKind.RelativeOrAbsolute, out url))
          {
            throw new ProviderException(string.Format(SR.ExceptionText_HostSettingIsInvalidUrl, _serverUrl));
          }

          if (!url.IsAbsoluteUri)
          {
            _serverUrl = "LDAP://" + _serverUrl;
          }
          else if (!_serverUrl.StartsWith("LDAP://", StringComparison.InvariantCultureIgnoreCase))
          {
            throw new NotSupportedException(
                string.Format("Host setting '{0}' is invalid. Only '{1}' scheme is supported for now.", _serverUrl, "LDAP://"));
          }

          _serverUrl = "LDAP://" + _serverUrl.Substring("LDAP://".Length);
        }
        return _serverUrl;
      }
    }

    /// <summary>
    /// Compares name, ignoring case, with the admin group setting split on ';' or ',' and trimmed:
    /// "Domain Admins; ops" gives "Domain Admins" and "ops", so "OPS" counts as admin. Without the
    /// setting only "Administrator" matches.
    /// </summary>
    public bool IsAdmin(string name)
    {
      string adminGroupsValue = GetSetting(PropertyAdminGroups, DefaultAdminGroup);
      if (!string.IsNullOrEmpty(adminGroupsValue))
      {
        string[] adminGroups = adminGroupsValue.Split(new[] { ';', ',' });
        var names = adminGroups.Select(g => g.Trim()).ToList();
        if (names.Count > 0)
        {
          return names.Contains(name, StringComparer.InvariantCultureIgnoreCase);
        }
      }

      return DefaultAdminGroup.Equals(name, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Read from the dictionary on every access rather than cached; throws ProviderException when
    /// missing or empty.
    /// </summary>
    public string RootUser
    {
      get
      {
        return GetRequiredSetting(PropertyRootUser);
      }
    }

    public string RootPassword
    {
      get
      {
        return GetRequiredSetting(PropertyRootPassword);
      }
    }

    public virtual string UserNameAttribute
    {
      get
      {
        return "userPrincipalName";
      }
    }

    /// <summary>
    /// Each setting whose key starts with "UserContext." yields a pair of the LDAP attribute (the
    /// setting value) and the user context name (the key suffix): "UserContext.Dept" = "department"
    /// gives (department, Dept). The query runs again on each enumeration.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> UserContextAttributes
    {
      get
      {
        return from pair in _settings
               where pair.Key.StartsWith("UserContext.", StringComparison.OrdinalIgnoreCase)
               let userContextAttribute = pair.Key.Substring("UserContext.".Length)
               let ldapAttribute = pair.Value
               select new KeyValuePair<string, string>(ldapAttribute, userContextAttribute);
      }
    }

    public abstract string UserFriendlyNameAttribute { get; }

    public abstract string UserMailAttribute { get; }
  }
}
