/*
 * The two LDAP search scopes: the base entry only, or its whole subtree.
 */
namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
    internal enum SearchScope
    {
        Base,
        Subtree
    }
}
