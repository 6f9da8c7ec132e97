/*
 * Active Directory settings: on top of the shared dictionary-backed settings, the display name
 * attribute is fixed to displayName and the mail attribute to mail, while the inherited
 * userPrincipalName stays the user name attribute.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Localization;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory
{
  internal sealed class ActiveDirectoryLdapSettings : LdapSettings
  {
    internal const string PropertyUserFriendlyName = "User Display Name Attribute";
    internal const string PropertyUserMail = "User Email Attribute";

    public ActiveDirectoryLdapSettings(IDictionary<string, string> settings)
      : base(settings)
    {
    }

    public override string UserFriendlyNameAttribute
    {
      get
      {
        return "displayName";
      }
    }

    public override string UserMailAttribute
    {
      get
      {
        return "mail";
      }
    }
  }
}
