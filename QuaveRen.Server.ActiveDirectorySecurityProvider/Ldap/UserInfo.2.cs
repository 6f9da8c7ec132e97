/*
 * Snapshot of a user found in the directory: its DN, a property map, its group memberships and an
 * optional primary group SID.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class UserInfo
  {
    public readonly string Dn;

    public readonly string[] MemberOf;

    public readonly byte[] PrimaryGroupSid;

    public readonly IDictionary<string, string> Properties;

    public UserInfo(string dn, IDictionary<string, string> properties, string[] memberOf)
    {
      if (string.IsNullOrEmpty(dn))
      {
        // An empty dn is rejected too, with the same ArgumentNullException.
        throw new ArgumentNullException("dn");
      }
      if (properties == null)
      {
        throw new ArgumentNullException("properties");
      }

      Dn = dn;
      Properties = properties;
      // A null memberOf becomes an empty array, so MemberOf can be enumerated without a null
      // check.
      MemberOf = memberOf ?? new string[0];
    }

    public UserInfo(string dn, IDictionary<string, string> properties, string[] memberOf, byte[] primaryGroupSid)
      : this(dn, properties, memberOf)
    {
      // PrimaryGroupSid stays null when the three-argument constructor is used.
      this.PrimaryGroupSid = primaryGroupSid;
    }
  }
}
