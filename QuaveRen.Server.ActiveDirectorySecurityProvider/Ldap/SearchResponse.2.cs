/*
 * Holds the entries of one search result, copied into its own list at construction so the source
 * sequence is enumerated only once.
 */
using System.Collections.Generic;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal sealed class SearchResponse
  {
    private readonly IList<SearchResultEntry> _entries;

    public SearchResponse(IEnumerable<SearchResultEntry> entries)
    {
      _entries = new List<SearchResultEntry>(entries);
    }

    public IList<SearchResultEntry> Entries
    {
      get
      {
        return _entries;
      }
    }
  }
}
