using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    /// <summary>
    /// Encapsulates the Active Directory specific (ie schema) details of searching for entries.
    /// </summary>
    internal sealed class ActiveDirectorySearchFacility : SearchFacilityBase
    {
        private const string ObjectCategoryAttribute = "objectCategory";
        private const string DistinguishedNameAttribute = "distinguishedName";
        private const string DisplayNameAttribute = "displayName";
        private const string UserPrincipalNameAttribute = "userPrincipalName";
        private const string ObjectSidAttribute = "objectsid";
        private const string MemberOfAttribute = "memberof";
        internal const string PrimaryGroupIdAttribute = "primarygroupid";
        private const string ObjectVersionAttribute = "objectVersion";

        private static readonly string SchemaCatalog = "CN=Schema,CN=Configuration,{0}";
        private static readonly string FilterAnyObjectClass = "(objectclass=*)";
        private static readonly string FilterAllGroup = $"({ObjectCategoryAttribute}=group)";
        /// <summary>
        /// Filled by string.Format: {0} is compared with objectSid and {1} with member through the
        /// LDAP matching-rule-in-chain OID. One search therefore returns the entry with that SID
        /// plus every group holding {1}, either directly or through nested groups.
        /// </summary>
        private static readonly string FilterUserGroup = "(|(objectSid={0})(member:1.2.840.113556.1.4.1941:={1}))";
        private static readonly string FilterUser = $"({ObjectCategoryAttribute}=person)";
        private static readonly string FilterDomain = $"({ObjectCategoryAttribute}=domain)";
        /// <summary>
        /// Requested for every user and group entry. objectCategory feeds IsGroupEntry, objectsid
        /// and primarygroupid feed the primary-group lookup, and memberof feeds the membership
        /// walk.
        /// </summary>
        private static readonly string[] Attrs = {ObjectCategoryAttribute, ObjectSidAttribute, MemberOfAttribute, PrimaryGroupIdAttribute};

        private LdapProvider _provider;
        private byte[] _domainSid;
        private bool _isMemberChainRuleSearchSupported;
        /// <summary>
        /// Built on the first read of GroupSearchStrategy and kept. If that property is read before
        /// Initialize, the flag is still false and AllGroupSearchStrategy is fixed for the life of
        /// this facility.
        /// </summary>
        private GroupSearchStrategy _groupSearchStrategy;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="settings">Provider settings.</param>
        public ActiveDirectorySearchFacility(ActiveDirectoryLdapSettings settings) : base(settings)
        {
        }

        /// <summary>
        ///  Initialize search facility.
        /// </summary>
        /// <param name="provider">Ldap provider</param>
        public override void Initialize(LdapProvider provider)
        {
            // Both directory queries run once here. _domainSid and the chain-rule flag must be set
            // before MakeUserInfo or GroupSearchStrategy is first used. A query that yields no
            // usable entry leaves null or false.
            _provider = provider;
            _domainSid = GetDomainSid(provider);
            _isMemberChainRuleSearchSupported = IsMemberChainRuleSearchSupported(provider);
        }

        /// <summary>
        /// Composes LDAP filter predicate to search for a specified user.
        /// </summary>
        /// <param name="username">Username to search for.</param>
        /// <returns>Search filter.</returns>
        public override string BuildUserFilter(string username)
        {
            // If user id is a DN then use it for exact search.
            return Novell.Directory.Ldap.LdapDN.isValid(username)
                ? $"(&{FilterUser}({DistinguishedNameAttribute}={Utils.EscapeFilterValue(username)}))"
                : $"(&{FilterUser}(|({UserPrincipalNameAttribute}={Utils.EscapeFilterValue(username)})({DisplayNameAttribute}={Utils.EscapeFilterValue(username)})))";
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
            // objectCategory holds a schema DN, so a case-insensitive substring test for "group"
            // is used. A missing or empty value means the entry is not a group.
            var category = entry.GetString(ObjectCategoryAttribute);
            return !string.IsNullOrEmpty(category) && category.IndexOf("group", System.StringComparison.OrdinalIgnoreCase) >= 0;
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
            // ToDictionary throw. Attributes absent from the entry map to an empty string.
            var attrs = attributes.ToDictionary(
                x => x,
                x => entry.GetString(x) ?? string.Empty,
                System.StringComparer.InvariantCultureIgnoreCase);

            // Active Directory leaves the primary group out of memberOf, so it is carried
            // separately as a SID rebuilt from primarygroupid. It is null when that cannot be
            // done.
            var primaryGroupSid = GetGroupSid(entry.GetString(PrimaryGroupIdAttribute));
            var memberof = GetMemberOf(entry);
            return new UserInfo(entry.DistinguishedName, attrs, memberof, primaryGroupSid);
        }

        /// <summary>
        /// Make group info.
        /// </summary>
        /// <param name="entry">Ldap search result entry.</param>
        /// <returns>GroupInfo</returns>
        public override GroupInfo MakeGroupInfo(SearchResultEntry entry)
        {
            // _provider is set by Initialize, so this throws if Initialize has not run.
            var name = entry.GetString(_provider.GroupNameAttribute);
            var sid = GetSid(entry);
            string[] memberOf = GetMemberOf(entry);
            return new GroupInfo(entry.DistinguishedName, name, memberOf, sid);
        }

        /// <summary>
        /// Filter user groups.
        /// </summary>
        /// <param name="user">UserInfo</param>
        /// <param name="groups">Group collection.</param>
        /// <returns>Filtered groups.</returns>
        public override IEnumerable<GroupInfo> FilterUserGroups(UserInfo user, IEnumerable<GroupInfo> groups)
        {
            // Group DNs compare case-insensitively, and two groups with the same DN make
            // ToDictionary throw. Because this method is an iterator, nothing runs until the
            // result is enumerated.
            var groupByDn = groups.ToDictionary(x => x.Dn, x => x, System.StringComparer.InvariantCultureIgnoreCase);
            // Direct memberships come first, each followed by its parent groups. A group reachable
            // along several paths is yielded once per path.
            foreach (var s in GetGroupsByDn(groupByDn, user.MemberOf))
            {
                yield return s;
            }

            // The primary group is matched by SID rather than DN, then expanded through its own
            // memberOf like the others.
            if (user.PrimaryGroupSid != null)
            {
                var group = groups.FirstOrDefault(x => AreEqual(x.Sid, user.PrimaryGroupSid));
                if (group != null)
                {
                    yield return group;
                    foreach (var s in GetGroupsByDn(groupByDn, group.MemberOf))
                    {
                        yield return s;
                    }
                }
            }
        }

        /// <summary>
        /// User and group search strategy of the provider.
        /// </summary>
        public override GroupSearchStrategy GroupSearchStrategy => _groupSearchStrategy ??
                                                                   (_groupSearchStrategy =
                                                                       _isMemberChainRuleSearchSupported
                                                                           ? (GroupSearchStrategy)
                                                                               new ActiveDirectoryChainRuleSearchStrategy(
                                                                                   this)
                                                                           : new AllGroupSearchStrategy(this));

        /// <summary>
        /// Depth-first: each matched DN is yielded, then its parents recursively. A DN absent from
        /// groupByDn is skipped together with everything above it. A null memberof yields nothing.
        /// A group already on the current path is skipped, so nested memberships may form a cycle.
        /// </summary>
        private static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn,
            IEnumerable<string> memberof)
        {
            return GetGroupsByDn(groupByDn, memberof, new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase));
        }

        private static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn,
            IEnumerable<string> memberof, HashSet<string> path)
        {
            if (memberof == null)
                yield break;
            foreach (var s in memberof)
            {
                GroupInfo group;
                if (groupByDn.TryGetValue(s, out group) && path.Add(group.Dn))
                {
                    yield return group;
                    foreach (var subgroup in GetGroupsByDn(groupByDn, group.MemberOf, path))
                    {
                        yield return subgroup;
                    }

                    path.Remove(group.Dn);

                    group = null;
                }
            }
        }

        /// <summary>
        /// Perform a search to obtain the domain SID.
        /// </summary>
        /// <returns>Domain SID.</returns>
        private static byte[] GetDomainSid(LdapProvider provider)
        {
            // Subtree search under the domain DN for the domain object. The first entry carrying a
            // byte-array objectsid gives the domain SID.
            var res = provider.Search(new SearchRequest(provider.DomainDn, FilterDomain, SearchScope.Subtree, new[] {ObjectSidAttribute}));
            if (res == null || res.Entries.Count == 0)
            {
                return null;
            }

            return res.Entries.Select(GetSid).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// Domain controller in Windows Server 2003 SP1 and earlier do not support mathcing rule in chain search so
        /// need to check the domain controller version so the apprpriate search strategy.
        /// </summary>
        /// <param name="provider">LDAP provider.</param>
        /// <returns>True if match rule in chain search is supported; False otherwise.</returns>
        private static bool IsMemberChainRuleSearchSupported(LdapProvider provider)
        {
            // Base-scope read of objectVersion on CN=Schema,CN=Configuration,<domain DN>. No
            // entry, several entries, a value count other than one, a null value or a non-numeric
            // value all report false. Only versions above 31 report true.
            var res = provider.Search(new SearchRequest(string.Format(SchemaCatalog, provider.DomainDn),
                FilterAnyObjectClass, SearchScope.Base, new[] {ObjectVersionAttribute}));
            if (res == null || res.Entries.Count != 1)
            {
                return false;
            }

            // Only objectVersion was requested, so the first attribute is taken to be it.
            var attr = res.Entries[0].Attributes.FirstOrDefault();
            if (attr == null || attr.Count != 1 || attr.StringValues[0] == null)
            {
                return false;
            }

            int version;
            if (!int.TryParse(attr.StringValues[0], out version))
            {
                return false;
            }

            return version > 31;
        }

        private byte[] GetGroupSid(string primaryGroupId)
        {
            // An empty or non-numeric primarygroupid, or no domain SID, gives null and the primary
            // group is left out.
            if (string.IsNullOrEmpty(primaryGroupId))
                return null;

            int gid;
            if (!int.TryParse(primaryGroupId, out gid))
                return null;
            var domsid = _domainSid;
            if (domsid == null)
            {
                Diagnostics.DiagContext.Instance.TraceWarning("Unable to resolve domain SID.");
                return null;
            }

            // In a binary SID, byte 1 holds the sub-authority count and each sub-authority is 4
            // bytes little-endian, so the relative ID is appended low byte first. For 1234
            // (0x04D2) the bytes are D2 04 00 00. A 24-byte domain SID with 4 sub-authorities
            // becomes 28 bytes with a count of 5.
            var ridbytes = new[]
            {
                (byte) (gid & 0xFF),
                (byte) ((gid >> 8) & 0xFF),
                (byte) ((gid >> 16) & 0xFF),
                (byte) ((gid >> 24) & 0xFF)
            };

            var sid = domsid.Concat(ridbytes).ToArray();
            sid[1] += 1; // Need to increment the subauth count for the extra sub-authority.
            return sid;
        }

        /// <summary>
        /// Get SID from search result entry.
        /// </summary>
        /// <param name="entry">Ldap search result entry</param>
        /// <returns>SID bytes, or null if none.</returns>
        private static byte[] GetSid(SearchResultEntry entry)
        {
            // The LDAP library gives the first value as sbyte[]; it is copied into a byte array. A
            // missing or empty attribute yields null.
            var attr = entry[ObjectSidAttribute];
            return attr != null && attr.Count > 0 ? attr.Values[0]?.Select(x => (byte)x).ToArray() : null;
        }

        /// <summary>
        /// Get group memberships of a ldap search result entry.
        /// </summary>
        /// <param name="entry">Ldap search result entry</param>
        /// <returns>Membership string array.</returns>
        private static string[] GetMemberOf(SearchResultEntry entry)
        {
            // The name must match exactly apart from case. Values from every attribute with that
            // name are merged, and an entry without memberof gives an empty array.
            return entry.Attributes.Where(x => string.Compare(x.Name, MemberOfAttribute, System.StringComparison.OrdinalIgnoreCase) == 0).SelectMany(x => x.StringValues).ToArray();
        }

        private static bool AreEqual(byte[] x, byte[] y)
        {
            // Compares byte by byte. Two nulls count as equal; a single null does not.
            if (x == null)
                return y == null;

            if (y == null)
                return false;

            if (x.Length != y.Length)
                return false;

            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
