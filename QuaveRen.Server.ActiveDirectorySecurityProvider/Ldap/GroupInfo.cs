namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  /// <summary>
  /// A group entry as the search facilities read it: its DN, its name, the DNs of the groups it
  /// belongs to and, on Active Directory, its SID.
  /// </summary>
  internal sealed class GroupInfo
  {
    public readonly string Dn;

    public readonly string Name;

    public readonly string[] MemberOf;

    public readonly byte[] Sid;

    public GroupInfo(string dn, string name, string[] memberOf)
    {
      Dn = dn;
      Name = name;
      MemberOf = memberOf;
    }

    public GroupInfo(string dn, string name, string[] memberOf, byte[] sid)
      : this(dn, name, memberOf)
    {
      Sid = sid;
    }
  }
}
