/*
 * Represents one directory entry: its distinguished name plus its attributes keyed by name without
 * regard to case. Lookups return null for an absent attribute instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class SearchResultEntry
  {
    private readonly IDictionary<string, DirectoryAttribute> _attributes;

    public SearchResultEntry(string dn, IEnumerable<DirectoryAttribute> attributes)
    {
      this.DistinguishedName = dn;
      // ToDictionary throws ArgumentException if two attributes share a name that differs only in
      // case.
      _attributes = attributes.ToDictionary(x => x.Name, x => x, StringComparer.InvariantCultureIgnoreCase);
    }

    public string DistinguishedName { get; set; }

    public IEnumerable<DirectoryAttribute> Attributes
    {
      get
      {
        return _attributes.Values;
      }
    }

    public DirectoryAttribute this[string name]
    {
      get
      {
        DirectoryAttribute attribute;
        if (!_attributes.TryGetValue(name, out attribute))
        {
          return null;
        }
        return attribute;
      }
    }

    /// <summary>
    /// Returns the first string value, or null when the attribute is absent or has no values.
    /// </summary>
    public string GetString(string name)
    {
      var attribute = this[name];
      if (attribute == null || attribute.Count == 0)
      {
        return null;
      }
      return attribute.StringValues[0];
    }
  }
}
