/*
 * Holds the entries of one search. The constructor copies them into its own list, so later changes
 * to the source sequence do not affect it.
 */
using System.Collections.Generic;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class SearchResponse
  {
    readonly IList<SearchResultEntry> _entries;

    public SearchResponse(IEnumerable<SearchResultEntry> entries)
    {
      _entries = new List<SearchResultEntry>(entries);
    }

    public IList<SearchResultEntry> Entries { get { return _entries; } }
  }
}
