/*
 * Describes one LDAP search: base DN, filter, scope and the attributes to return. The attributes
 * are kept as a case-insensitive set, so 'cn' and 'CN' are requested once.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class SearchRequest
  {
    readonly HashSet<string> _attributes;

    public SearchRequest(string dn, string filter, SearchScope searchScope, params string[] attributes)
    {
      DistinguishedName = dn;
      Filter = filter;
      SearchScope = searchScope;
      _attributes = new HashSet<string>(attributes, StringComparer.InvariantCultureIgnoreCase);
    }

    public string DistinguishedName { get; set; }
    public string Filter { get; set; }
    public SearchScope SearchScope { get; set; }
    public ICollection<string> Attributes { get { return _attributes; } }

    /// <summary>
    /// Maps the scope to LDAP's numeric codes: Base becomes 0, and any other value is treated as a
    /// subtree search, 2.
    /// </summary>
    public int InternalScope
    {
      get
      {
        switch (SearchScope)
        {
          case SearchScope.Base:
            return 0;
          case SearchScope.Subtree:
          default:
            return 2;
        }
      }
    }
  }
}
