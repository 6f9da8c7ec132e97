using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.OpenLdap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    /// <summary>
    /// Encapsulates the Open LDAP specific (ie schema) details of searching for entries.
    /// </summary>
    internal sealed class OpenLdapSearchFacility : SearchFacilityBase
    {
        private const string DefaultUserNameAttribute = "cn";
        private const string ObjectClassAttribute = "objectClass";
        private const string MemberOfAttribute = "memberof";
        private const string IsMemberOfAttribute = "ismemberof";

        /// <summary>
        /// The group classes of the core schema, groupOfNames and groupOfUniqueNames. objectClass
        /// has no substring rule, so "group*" would match nothing. IsGroupEntry is looser and
        /// accepts "group" anywhere in a value.
        /// </summary>
        private static readonly string FilterAllGroup = $"(|({ObjectClassAttribute}=groupOfNames)({ObjectClassAttribute}=groupOfUniqueNames))";
        private static readonly string FilterUser = $"({ObjectClassAttribute}=person)";
        /// <summary>
        /// Braces are doubled because the string is interpolated, so the stored text keeps a
        /// literal {0} for a later string.Format. That value is compared with member through the
        /// matching-rule-in-chain OID.
        /// </summary>
        private static readonly string FilterUserGroup = $"(member:1.2.840.113556.1.4.1941:={{0}})";
        /// <summary>
        /// Both memberof and ismemberof are requested because GetMemberOf merges them.
        /// </summary>
        private static readonly string[] Attrs = {ObjectClassAttribute, MemberOfAttribute, IsMemberOfAttribute};

        private LdapProvider _provider;
        /// <summary>
        /// Chosen on first access from the chain-rule setting and kept for the life of this
        /// facility.
        /// </summary>
        private GroupSearchStrategy _groupSearchStrategy;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="settings">Provider settings.</param>
        public OpenLdapSearchFacility(OpenLdapSettings settings) : base(settings)
        {
        }

        /// <summary>
        ///  Initialize search facility.
        /// </summary>
        /// <param name="provider">Ldap provider</param>
        public override void Initialize(LdapProvider provider)
        {
            // Only the provider is kept, and no directory query runs here. MakeGroupInfo needs
            // this before it is called.
            _provider = provider;
        }

        /// <summary>
        /// Composes LDAP filter predicate to search for a specified user.
        /// </summary>
        /// <param name="username">Username to search for.</param>
        /// <returns>Search filter.</returns>
        public override string BuildUserFilter(string username)
        {
            // An empty or missing user name attribute setting falls back to cn. Only the username
            // value is escaped into the filter.
            var userNameAttr = string.IsNullOrEmpty(Settings.UserNameAttribute)
                ? DefaultUserNameAttribute
                : Settings.UserNameAttribute;
            return $"(&{FilterUser}({userNameAttr}={Utils.EscapeFilterValue(username)}))";
        }

        /// <summary>
        /// Composes LDAP filter for search for an user's group memberships.
        /// </summary>
        public override string UserGroupFilter => FilterUserGroup;

        /// <summary>
        /// Composes LDAP filter for search for all groups.
        /// </summary>
        public override string AllGroupFilter => FilterAllGroup;
        /// <summary>
        /// Attributes related to a user and group entries.
        /// </summary>
        public override string[] Attributes => Attrs;

        /// <summary>
        /// Indicate whether ldap search entry is a group entry.
        /// </summary>
        /// <param name="entry">Ldap search entry.</param>
        /// <returns>True if current entry is a group; False otherwise.</returns>
        public override bool IsGroupEntry(SearchResultEntry entry)
        {
            var objectClass = entry[ObjectClassAttribute];
            // An entry without objectClass is not a group. Any value containing "group",
            // case-insensitively, is enough.
            return objectClass != null && objectClass.StringValues.Any(x => x.IndexOf("group", System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Make user info.
        /// </summary>
        /// <param name="entry">Ldap search entry.</param>
        /// <param name="attributes">Attributes</param>
        /// <returns>UserInfo</returns>
        public override UserInfo MakeUserInfo(SearchResultEntry entry, IEnumerable<string> attributes)
        {
            // Keys compare case-insensitively, so two requested names differing only in case make
            // ToDictionary throw. Absent attributes map to an empty string.
            var attrs = attributes.ToDictionary(
                x => x,
                x => entry.GetString(x) ?? string.Empty,
                System.StringComparer.InvariantCultureIgnoreCase);

            var memberOf = GetMemberOf(entry);
            return new UserInfo(entry.DistinguishedName, attrs, memberOf);
        }

        /// <summary>
        /// Make group info.
        /// </summary>
        /// <param name="entry">Ldap search result entry.</param>
        /// <returns>GroupInfo</returns>
        public override GroupInfo MakeGroupInfo(SearchResultEntry entry)
        {
            var name = entry.GetString(_provider.GroupNameAttribute);
            var memberOf = GetMemberOf(entry);
            return new GroupInfo(entry.DistinguishedName, name, memberOf);
        }

        /// <summary>
        /// Filter user groups.
        /// </summary>
        /// <param name="user">UserInfo</param>
        /// <param name="groups">Group collection.</param>
        /// <returns>Filtered groups.</returns>
        public override IEnumerable<GroupInfo> FilterUserGroups(UserInfo user, IEnumerable<GroupInfo> groups)
        {
            // This method is not an iterator, so duplicate DNs throw as soon as it is called. Only
            // memberOf chains are followed; there is no primary-group step.
            var groupByDn = groups.ToDictionary(x => x.Dn, x => x, System.StringComparer.InvariantCultureIgnoreCase);
            return GetGroupsByDn(groupByDn, user.MemberOf);
        }

        /// <summary>
        /// User and group search strategy of the provider.
        /// </summary>
        public override GroupSearchStrategy GroupSearchStrategy => _groupSearchStrategy ??
                                                                   (_groupSearchStrategy =
                                                                       Settings.UseMemberChainRuleSearch
                                                                           ? (GroupSearchStrategy)
                                                                               new ChainRuleSearchStrategy(
                                                                                   this)
                                                                           : new AllGroupSearchStrategy(this));

        /// <summary>
        /// Hides the base property with a typed view. The constructor only accepts OpenLdapSettings
        /// and passes it to the base.
        /// </summary>
        private new OpenLdapSettings Settings => (OpenLdapSettings)base.Settings;

        /// <summary>
        /// Depth-first: each matched DN is yielded, then its parents. An unknown DN is skipped with
        /// everything above it, and the same group can appear once per path.
        /// </summary>
        private static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn,
            IEnumerable<string> memberof)
        {
            return GetGroupsByDn(groupByDn, memberof, new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase));
        }

        private static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn,
            IEnumerable<string> memberof, ISet<string> path)
        {
            if (memberof == null)
                yield break;
            foreach (var s in memberof)
            {
                GroupInfo group;
                if (!path.Contains(s) && groupByDn.TryGetValue(s, out group))
                {
                    yield return group;
                    path.Add(s);
                    foreach (var subgroup in GetGroupsByDn(groupByDn, group.MemberOf, path))
                    {
                        yield return subgroup;
                    }
                    path.Remove(s);

                    group = null;
                }
            }
        }

        /// <summary>
        /// Get group memberships of a ldap search result entry.
        /// </summary>
        /// <param name="entry">Ldap search result entry</param>
        /// <returns>Membership string array.</returns>
        private static string[] GetMemberOf(SearchResultEntry entry)
        {
            // Substring test on the attribute name, so values from both memberof and ismemberof
            // end up in one array. The array is empty when neither is present.
            return entry.Attributes.Where(x => x.Name.IndexOf(MemberOfAttribute, System.StringComparison.OrdinalIgnoreCase) >= 0).SelectMany(x => x.StringValues).ToArray();
        }
    }
}
