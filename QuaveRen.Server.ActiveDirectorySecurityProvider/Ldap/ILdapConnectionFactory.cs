/*
 * Hands out new ILdapConnection instances through one parameterless Create method.
 */
namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
    internal interface ILdapConnectionFactory
    {
        ILdapConnection Create();
    }
}
