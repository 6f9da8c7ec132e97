/*
 * Disposable LDAP access contract: initialize with a host, user name and password, then fetch a
 * user's data, optionally validating the password.
 */
using System;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
    internal interface ILdapProvider : IDisposable
    {
        void Initialize(string host, string username, string password);

        UserData GetUserData(string username, string password, bool validatePassword, params string[] attributes);
    }
}
