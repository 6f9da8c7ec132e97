/*
 * Abstracts an LDAP connection with members to connect to a host and port, bind, and run searches.
 */
namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
    internal interface ILdapConnection
    {
        void Connect(string host, int port);
        void Bind(string dn, string password);
        SearchResponse Search(SearchRequest request);
    }
}
