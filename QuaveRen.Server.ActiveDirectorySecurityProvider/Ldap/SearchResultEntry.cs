/*
 * Holds one search result entry: its DN and its attributes keyed by name ignoring case, so 'mail'
 * and 'Mail' find the same attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class SearchResultEntry
  {
    readonly IDictionary<string, DirectoryAttribute> _attributes;

    public SearchResultEntry(string dn, IEnumerable<DirectoryAttribute> attributes)
    {
      DistinguishedName = dn;
      // Two attributes whose names differ only in case make ToDictionary throw ArgumentException.
      _attributes = attributes.ToDictionary(x => x.Name, x => x, StringComparer.InvariantCultureIgnoreCase);
    }

    public string DistinguishedName { get; set; }
    public IEnumerable<DirectoryAttribute> Attributes { get { return _attributes.Values; } }
    public DirectoryAttribute this[string name]
    {
      get
      {
        DirectoryAttribute value;
        if (!_attributes.TryGetValue(name, out value))
        {
          return null;
        }
        return value;
      }
    }

    /// <summary>
    /// Returns the first string value, or null when the attribute is missing or has no values.
    /// </summary>
    public string GetString(string name)
    {
      var attributes = this[name];
      if (attributes == null || attributes.Count == 0)
      {
        return null;
      }
      return attributes.StringValues[0];
    }
  }
}
