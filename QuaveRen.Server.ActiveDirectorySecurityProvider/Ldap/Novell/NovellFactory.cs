using System;
using Novell.Directory.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap.Novell
{
  internal sealed class NovellFactory : ILdapConnectionFactory
  {
    public ILdapConnection Create()
    {
      return new NovellConnection();
    }

    sealed class NovellConnection : ILdapConnection, IDisposable
    {
      readonly LdapConnection _connection;

      public NovellConnection()
      {
        _connection = new LdapConnection();
        // Mono's LdapConnection finalizer can throw (its reader thread clears the field it uses),
        // which ends the process: the connection is closed by this class's finalizer instead.
        GC.SuppressFinalize(_connection);
      }

      ~NovellConnection()
      {
        try
        {
          _connection.Disconnect();
        }
        catch (Exception)
        {
        }
      }

      public void Dispose()
      {
        GC.SuppressFinalize(this);
        try
        {
          // Mono's reader thread ends the process (an unhandled ObjectDisposedException) when a bound
          // connection's stream is closed between two replies. Disconnect stops that thread before it
          // closes an anonymous connection's stream, so the user's bind is dropped first.
          _connection.Bind(null, null);
        }
        catch (Exception)
        {
        }
        try
        {
          _connection.Disconnect();
        }
        catch (Exception)
        {
        }
      }

      public void Connect(string host, int port)
      {
        _connection.Connect(host, port);
      }

      public void Bind(string dn, string password)
      {
        _connection.Bind(dn, password);
      }

      public SearchResponse Search(SearchRequest request)
      {
        return _connection.Search(request);
      }
    }
  }
}
