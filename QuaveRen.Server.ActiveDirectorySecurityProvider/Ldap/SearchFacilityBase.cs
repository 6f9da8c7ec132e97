/*
 * Defines what each directory flavor must supply for user and group lookups: search filters,
 * requested attribute lists, entry classification, conversion of entries into UserInfo and
 * GroupInfo, filtering of a user's groups and the group search strategy. Subclasses share the
 * LdapSettings given to the constructor. BuildUserAttributes merges the subclass attribute list
 * with caller attributes and the configured user name attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap
{
  // Base class for separating different AD and OpenLDAP code pieces
  internal abstract class SearchFacilityBase
  {
    protected SearchFacilityBase(LdapSettings settings)
    {
      Settings = settings;
    }

    public abstract void Initialize(LdapProvider provider);

    public abstract string BuildUserFilter(string username);

    public abstract string UserGroupFilter { get; }

    public abstract string AllGroupFilter { get; }

    public abstract string[] Attributes { get; }

    public abstract bool IsGroupEntry(SearchResultEntry entry);

    /// <summary>
    /// The base version appends Settings.UserNameAttribute so the user name can be read back from
    /// the returned entry; overrides may change the set.
    /// </summary>
    public virtual IEnumerable<string> BuildUserAttributes(IEnumerable<string> attributes)
    {
      return Concat(attributes, new[] { Settings.UserNameAttribute });
    }

    public abstract UserInfo MakeUserInfo(SearchResultEntry entry, IEnumerable<string> attributes);

    public abstract GroupInfo MakeGroupInfo(SearchResultEntry entry);

    public abstract IEnumerable<GroupInfo> FilterUserGroups(UserInfo user, IEnumerable<GroupInfo> groups);

    public abstract GroupSearchStrategy GroupSearchStrategy { get; }

    protected LdapSettings Settings { get; private set; }

    /// <summary>
    /// Joins this.Attributes, the given collection and the extra names, then removes duplicates
    /// ignoring case, keeping the first spelling added: with Attributes {cn} and input {CN, mail}
    /// the result holds cn, mail and the user name attribute.
    /// </summary>
    private IEnumerable<string> Concat(IEnumerable<string> attributeCollection, params string[] attributes)
    {
      IEnumerable<string> result = this.Attributes.Concat(attributeCollection).Concat(attributes);
      HashSet<string> uniqueAttributes = new HashSet<string>(result, StringComparer.InvariantCultureIgnoreCase);
      return uniqueAttributes.ToArray();
    }
  }
}
