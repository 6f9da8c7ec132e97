/*
 * Connects to an LDAP directory named by a URI and looks up users for authentication. Initialize
 * binds a shared connection with service credentials, then hands itself to the search facility,
 * which supplies user filters, attribute lists and the group search strategy. GetUserData finds
 * the user through that connection and can prove the password with a separate bind. It then
 * collects group names, returning null for an unknown user, a wrong password or any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap.Novell;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class LdapProvider : ILdapProvider, IDisposable
  {
    internal const string DefaultGroupNameAttribute = "cn";
    readonly SearchFacilityBase _searchFacility;
    readonly ILdapConnectionFactory _factory;
    string _host;
    ILdapConnection _connection;

    public string GroupNameAttribute { get { return DefaultGroupNameAttribute; } }

    public LdapProvider(SearchFacilityBase searchFacility)
      : this(searchFacility, new NovellFactory())
    {
    }

    public LdapProvider(SearchFacilityBase searchFacility, ILdapConnectionFactory factory)
    {
      if (searchFacility == null)
      {
        throw new ArgumentNullException("searchFacility");
      }
      if (factory == null)
      {
        throw new ArgumentNullException("factory");
      }

      _searchFacility = searchFacility;
      _factory = factory;
    }

    /// <summary>
    /// This must run before any lookup, because Host, Port and DomainDn parse _host and the
    /// searches use _connection. The bind happens first, so the search facility receives a provider
    /// that can already search.
    /// </summary>
    public void Initialize(string host, string username, string password)
    {
      _host = host;
      _connection = Bind(username, password);
      if (_connection == null)
      {
        throw new ProviderException(string.Format(SR.ExceptionText_UnableToConnectToSpecifiedHost, host));
      }

      _searchFacility.Initialize(this);
    }

    public void Dispose()
    {
      _connection = null;
    }

    /// <summary>
    /// Host, Port and DomainDn re-parse _host as an absolute URI on every access. Before
    /// Initialize, _host is null and the Uri constructor throws.
    /// </summary>
    private string Host
    {
      get
      {
        var uri = new Uri(_host);
        return uri.Host;
      }
    }

    private int Port
    {
      get
      {
        var uri = new Uri(_host);
        return uri.Port;
      }
    }

    /// <summary>
    /// AD Domain distinguished name, e.g.: 'DC=domain,DC=com'.
    /// </summary>
    internal string DomainDn
    {
      get
      {
        var uri = new Uri(_host);
        // Path plus fragment holds the base DN, and the fragment is added so a '#' in the DN is
        // not lost. A path of '/DC=domain,DC=com' gives 'DC=domain,DC=com' once the slash is
        // trimmed, and escapes such as %20 are decoded back to spaces.
        string domainDn = uri.PathAndQuery + uri.Fragment;
        return !string.IsNullOrEmpty(domainDn) ? Uri.UnescapeDataString(domainDn.TrimStart('/')) : string.Empty;
      }
    }

    private ILdapConnection Bind(string username, string password)
    {
      // An empty name or password never reaches the server, where a bind with a name but no
      // password can succeed as an unauthenticated bind.
      if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
      {
        return null;
      }
      try
      {
        var connection = _factory.Create();
        connection.Connect(Host, Port);
        connection.Bind(username, password);
        return connection;
      }
      catch (Exception ex)
      {
        DiagContext.Instance.TraceWarning("Unable to bind to server '{0}' with supplied credentials. {1}", Host, ex);
      }
      return null;
    }

    /// <summary>
    /// Tests credentials on a fresh connection, so the shared service connection stays bound as
    /// before. The test connection is disposed when it supports IDisposable.
    /// </summary>
    private bool CanBind(string username, string password)
    {
      var connection = Bind(username, password);
      if (connection == null)
      {
        return false;
      }
      var disposable = connection as IDisposable;
      if (disposable != null)
      {
        disposable.Dispose();
      }
      return true;
    }

    internal SearchResponse Search(SearchRequest request)
    {
      return _connection.Search(request);
    }

    public UserData GetUserData(string username, string password, bool validatePassword, params string[] attributes)
    {
      try
      {
        var userSearchResponse = FindUser(username, attributes);
        if (userSearchResponse == null)
        {
          return null;
        }
        var first = userSearchResponse.Entries.FirstOrDefault();
        if (first == null)
        {
          return null;
        }
        var userInfo = _searchFacility.MakeUserInfo(first, attributes);
        if (userInfo == null)
        {
          return null;
        }
        // The password is checked by binding as the DN the directory returned, not as the name the
        // caller passed.
        if (validatePassword && !CanBind(userInfo.Dn, password))
        {
          return null;
        }
        IEnumerable<string> _memberOf = null;
        // When the strategy builds no request, the user gets an empty group list rather than null.
        var groupRequest = _searchFacility.GroupSearchStrategy.CreateRequest(DomainDn, userInfo, attributes);
        if (groupRequest != null)
        {
          _memberOf = _searchFacility.GroupSearchStrategy.ProcessResponse(userInfo, _connection.Search(groupRequest));
        }
        return new UserData(username, userInfo.Properties,
                            _memberOf != null ? _memberOf.ToArray() : new string[] { });
      }
      catch (Exception ex)
      {
        DiagContext.Instance.TraceError("Unable to get user data. {0}", ex);
      }
      return null;
    }

    private SearchResponse Search(string filter, params string[] attributes)
    {
      return _connection.Search(new SearchRequest(DomainDn, filter, SearchScope.Subtree, attributes));
    }

    private SearchResponse FindUser(string username, params string[] attributes)
    {
      return Search(_searchFacility.BuildUserFilter(username), _searchFacility.BuildUserAttributes(attributes).ToArray());
    }

  }
}
