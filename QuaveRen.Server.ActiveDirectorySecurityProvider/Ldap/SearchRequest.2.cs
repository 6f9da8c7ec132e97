/*
 * Carries the parameters of one directory search: base distinguished name, filter, scope and a
 * case-insensitive set of attribute names, plus a numeric scope code derived from the enum.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal enum SearchScope
  {
    Base,
    OneLevel,
    Subtree
  }

  internal sealed class SearchRequest
  {
    private readonly HashSet<string> _attributes;

    public SearchRequest(string dn, string filter, SearchScope searchScope, params string[] attributes)
    {
      DistinguishedName = dn;
      Filter = filter;
      SearchScope = searchScope;
      // Case-insensitive set, so passing "cn" and "CN" keeps one entry; Attributes hands out this
      // same set, so names added through it change the request.
      _attributes = new HashSet<string>(attributes, StringComparer.InvariantCultureIgnoreCase);
    }

    public string DistinguishedName { get; set; }

    public string Filter { get; set; }

    public SearchScope SearchScope { get; set; }

    public ICollection<string> Attributes
    {
      get
      {
        return _attributes;
      }
    }

    /// <summary>
    /// Base yields 0; any other scope yields 2.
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
