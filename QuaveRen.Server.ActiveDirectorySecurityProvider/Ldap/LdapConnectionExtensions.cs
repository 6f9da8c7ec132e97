/*
 * Runs an LDAP search on a Novell LdapConnection and turns the library's streamed results into
 * SearchResponse, SearchResultEntry and DirectoryAttribute objects. NovellConnection.Search
 * forwards each request here. When diagnostics are verbose, the request and every returned
 * attribute are traced. Callers get null instead of an empty response.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Novell.Directory.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  internal static class LdapConnectionExtensions
  {
    public static SearchResponse Search(this LdapConnection connection, SearchRequest request)
    {
      if (DiagContext.Instance.Verbose)
      {
        DiagContext.Instance.TraceVerbose("search/{0}?{1}::{2}", request.DistinguishedName, request.Filter, string.Join("; ", request.Attributes.ToArray()));
      }
      // Referrals are followed and aliases are always dereferenced, so entries reached only
      // through a referral or an alias are still returned.
      var constraints = new LdapSearchConstraints
                       {
                         ReferralFollowing = true,
                         Dereference = LdapSearchConstraints.DEREF_ALWAYS
                       };
      // The false argument is typesOnly, so attribute values come back along with the attribute
      // names.
      var response = ConvertToResponse(
        connection.Search(request.DistinguishedName,
                          request.InternalScope,
                          request.Filter,
                          request.Attributes.ToArray(),
                          false,
                          constraints));
      // An empty result becomes null, so callers test for null rather than for zero entries.
      if (response == null || response.Entries.Count == 0)
      {
        DiagContext.Instance.TraceVerbose("Response is empty.");
        return null;
      }
      if (DiagContext.Instance.Verbose)
      {
        int i = 0;
        foreach (var entry in response.Entries)
        {
          DiagContext.Instance.TraceVerbose("Entry[{0}]: {1}.", i++, entry.DistinguishedName);
          foreach (var attr in entry.Attributes)
          {
            DiagContext.Instance.TraceVerbose("Attribute {0}: {1}",
                                              attr.Name, string.Join("; ", attr.StringValues));
          }
        }
      }
      return response;
    }

    private static SearchResponse ConvertToResponse(LdapSearchResults searchResults)
    {
      var list = new List<SearchResultEntry>();
      // Results are pulled one at a time. When next() throws for a single result, the error is
      // traced and that result is skipped so the remaining ones still arrive.
      while (searchResults.hasMore())
      {
        LdapEntry item;
        try
        {
          item = searchResults.next();
        }
        catch (Exception e)
        {
          DiagContext.Instance.TraceError(e.Message);
          continue;
        }

        var attributes = new List<DirectoryAttribute>();
        // Only LdapAttribute items in the set are copied, and each keeps both its byte and string
        // value arrays.
        IEnumerator ienum = item.getAttributeSet().GetEnumerator();
        while (ienum.MoveNext())
        {
          var attribute = ienum.Current as LdapAttribute;
          if (attribute != null)
          {
            attributes.Add(new DirectoryAttribute(attribute.Name, attribute.ByteValueArray, attribute.StringValueArray));
          }
        }
        list.Add(new SearchResultEntry(item.DN, attributes));
      }
      return new SearchResponse(list);
    }
  }
}
