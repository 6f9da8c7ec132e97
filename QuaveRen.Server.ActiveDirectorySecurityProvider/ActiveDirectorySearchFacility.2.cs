/*
 * Adapts generic LDAP directory searching to Active Directory: it builds the user and group
 * filters, turns search entries into UserInfo and GroupInfo objects, and works out which known
 * groups a user belongs to. Initialize must run first, because it stores the provider, reads the
 * domain SID and probes the schema version. MakeGroupInfo reads the stored provider. Primary-group
 * resolution builds SIDs from the stored domain SID. The cached group search strategy depends on
 * the probe result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    internal sealed class ActiveDirectorySearchFacility : SearchFacilityBase
    {
        /// <summary>
        /// The {0} placeholder takes the domain DN, so the schema container is looked up under that
        /// domain.
        /// </summary>
        private static readonly string SchemaCatalog = @"CN=Schema,CN=Configuration,{0}";

        private static readonly string FilterAnyObjectClass = @"(objectclass=*)";

        private const string ObjectCategoryAttribute = @"objectCategory";

        private const string DistinguishedNameAttribute = @"distinguishedName";

        private const string DisplayNameAttribute = @"displayName";

        private const string UserPrincipalNameAttribute = @"userPrincipalName";

        private const string ObjectSidAttribute = @"objectsid";

        private const string MemberOfAttribute = @"memberof";

        internal const string PrimaryGroupIdAttribute = @"primarygroupid";

        private const string ObjectVersionAttribute = @"objectVersion";

        private static readonly string FilterAllGroup = string.Format("({0}=group)", ObjectCategoryAttribute);

        /// <summary>
        /// {0} takes the SID and {1} the member value; the filter text is handed out unchanged
        /// through UserGroupFilter.
        /// </summary>
        private static readonly string FilterUserGroup = "(|(objectSid={0})(member:1.2.840.113556.1.4.1941:={1}))";

        private static readonly string FilterUser = string.Format("({0}=person)", ObjectCategoryAttribute);

        private static readonly string FilterDomain = string.Format("({0}=domain)", ObjectCategoryAttribute);

        /// <summary>
        /// The attribute list handed out through Attributes: category, SID, memberOf and primary
        /// group id, which the methods below read from each entry.
        /// </summary>
        private static readonly string[] Attrs = new[] { ObjectCategoryAttribute, ObjectSidAttribute, MemberOfAttribute, PrimaryGroupIdAttribute };

        private LdapProvider _provider;

        private byte[] _domainSid;

        private bool _isMemberChainRuleSearchSupported;

        private GroupSearchStrategy _groupSearchStrategy;

        public ActiveDirectorySearchFacility(ActiveDirectoryLdapSettings settings)
            : base(settings)
        {
        }

        /// <summary>
        /// The assignment order matters little here, but all three fields must be set before the
        /// other members are used. Otherwise group names, primary-group SIDs and the strategy
        /// choice are missing.
        /// </summary>
        public override void Initialize(LdapProvider provider)
        {
            this._provider = provider;

            this._domainSid = GetDomainSid(provider);

            this._isMemberChainRuleSearchSupported = IsMemberChainRuleSearchSupported(provider);
        }

        public override string BuildUserFilter(string username)
        {
            // A string that parses as a DN is matched exactly on distinguishedName. Any other
            // string, such as a bare login name, must equal either userPrincipalName or
            // displayName. The value is escaped in both branches.
            return global::Novell.Directory.Ldap.LdapDN.isValid(username)
                ? string.Format("(&{0}({1}={2}))", FilterUser, DistinguishedNameAttribute, Utils.EscapeFilterValue(username))
                : string.Format("(&{0}(|({1}={3})({2}={3})))", FilterUser, UserPrincipalNameAttribute, DisplayNameAttribute, Utils.EscapeFilterValue(username));
        }

        public override string UserGroupFilter
        {
            get { return FilterUserGroup; }
        }

        public override string AllGroupFilter
        {
            get { return FilterAllGroup; }
        }

        public override string[] Attributes
        {
            get { return Attrs; }
        }

        public override bool IsGroupEntry(SearchResultEntry entry)
        {
            var objectCategoryValue = entry.GetString(ObjectCategoryAttribute);

            // The match is a case-insensitive substring test on objectCategory. A missing or empty
            // category counts as not a group.
            return !(string.IsNullOrEmpty(objectCategoryValue) || objectCategoryValue.IndexOf("group", StringComparison.OrdinalIgnoreCase) < 0);
        }

        public override UserInfo MakeUserInfo(SearchResultEntry entry, IEnumerable<string> attributes)
        {
            // Keys are matched case-insensitively and missing attributes become empty strings. A
            // name repeated in attributes, even in different case, makes ToDictionary throw.
            var attrs = attributes.ToDictionary(x => x, x => entry.GetString(x) ?? string.Empty, StringComparer.InvariantCultureIgnoreCase);

            var primaryGroupSid = GetGroupSid(entry.GetString(PrimaryGroupIdAttribute));

            var memberof = GetMemberOf(entry);

            return new UserInfo(entry.DistinguishedName, attrs, memberof: memberof, primaryGroupSid: primaryGroupSid);
        }

        public override GroupInfo MakeGroupInfo(SearchResultEntry entry)
        {
            // This uses _provider, so it throws if Initialize has not run.
            var name = entry.GetString(this._provider.GroupNameAttribute);

            var sid = GetSid(entry);

            var memberof = GetMemberOf(entry);

            return new GroupInfo(entry.DistinguishedName, name, memberof, sid);
        }

        /// <summary>
        /// This is an iterator, so nothing runs until enumeration. It yields groups reached through
        /// the user's memberOf chain first, then the primary group and that group's own ancestors.
        /// Duplicate DNs in groups make the dictionary build throw on the first enumeration.
        /// </summary>
        public override IEnumerable<GroupInfo> FilterUserGroups(UserInfo user, IEnumerable<GroupInfo> groups)
        {
            GroupInfo defaultGroup = null;

            var groupByDn = groups.ToDictionary(x => x.Dn, x => x, StringComparer.InvariantCultureIgnoreCase);

            foreach (var group in GetGroupsByDn(groupByDn, user.MemberOf))
            {
                yield return group;
            }

            if (user.PrimaryGroupSid != null)
            {
                // The primary group is not listed in memberOf, so it is found by comparing the SID
                // built from primarygroupid against each known group's SID.
                defaultGroup = groups.FirstOrDefault(x => AreEqual(x.Sid, user.PrimaryGroupSid));
            }

            if (defaultGroup != null)
            {
                yield return defaultGroup;

                foreach (var parentGroup in GetGroupsByDn(groupByDn, defaultGroup.MemberOf))
                {
                    yield return parentGroup;
                }
            }
        }

        /// <summary>
        /// Walks memberOf links depth first and skips DNs not among the known groups. A group
        /// already on the current path is skipped, so a membership cycle ends.
        /// </summary>
        private static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn, IEnumerable<string> memberof)
        {
            return GetGroupsByDn(groupByDn, memberof, new HashSet<string>(StringComparer.InvariantCultureIgnoreCase));
        }

        private static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn, IEnumerable<string> memberof, HashSet<string> path)
        {
            if (memberof != null)
            {
                foreach (var dn in memberof)
                {
                    GroupInfo group;

                    // Unknown DNs are skipped. A failed Add means the group is already on the
                    // current chain, which stops a cycle: if A lists B and B lists A, starting
                    // from A yields B and then stops.
                    if (!groupByDn.TryGetValue(dn, out group) || !path.Add(group.Dn))
                    {
                        continue;
                    }

                    yield return group;

                    foreach (var g in GetGroupsByDn(groupByDn, group.MemberOf, path))
                    {
                        yield return g;
                    }

                    // The group is removed after its subtree is walked, so path holds only the
                    // current chain. An ancestor reached through two separate branches is yielded
                    // once per branch.
                    path.Remove(group.Dn);
                }
            }
        }

        public override GroupSearchStrategy GroupSearchStrategy
        {
            // The strategy is created once and then reused. If this runs before Initialize, the
            // support flag is still false, and AllGroupSearchStrategy stays cached for good.
            get { return this._groupSearchStrategy ?? (this._groupSearchStrategy = this._isMemberChainRuleSearchSupported ? (GroupSearchStrategy)new ActiveDirectoryChainRuleSearchStrategy(this) : new AllGroupSearchStrategy(this)); }
        }

        private static byte[] GetDomainSid(LdapProvider provider)
        {
            // This runs a subtree search for domain objects and returns the first non-null SID. It
            // returns null when nothing is found, which later disables primary-group resolution.
            var response = provider.Search(new SearchRequest(provider.DomainDn, FilterDomain, SearchScope.Subtree, ObjectSidAttribute));

            if (response == null || response.Entries.Count == 0)
            {
                return null;
            }

            return response.Entries.Select(GetSid).FirstOrDefault(x => x != null);
        }

        private static bool IsMemberChainRuleSearchSupported(LdapProvider provider)
        {
            // This reads only the base entry of the schema container. Exactly one entry with one
            // parseable objectVersion value is required; anything else returns false.
            var response = provider.Search(new SearchRequest(string.Format(SchemaCatalog, provider.DomainDn), FilterAnyObjectClass, SearchScope.Base, ObjectVersionAttribute));

            if (response == null || response.Entries.Count != 1)
            {
                return false;
            }

            var entry = response.Entries[0];

            // It takes the first attribute of the entry, relying on objectVersion being the only
            // one requested.
            var objectVersionAttr = entry.Attributes.FirstOrDefault();

            if (objectVersionAttr == null || objectVersionAttr.Count != 1 || objectVersionAttr.StringValues[0] == null)
            {
                return false;
            }

            int value;

            if (!int.TryParse(objectVersionAttr.StringValues[0], out value))
            {
                return false;
            }

            // The version must be strictly above 31; for example, 31 yields false and 32 yields
            // true.
            return value > 31;
        }

        private byte[] GetGroupSid(string primaryGroupId)
        {
            if (string.IsNullOrEmpty(primaryGroupId))
            {
                return null;
            }

            int id;

            if (!int.TryParse(primaryGroupId, out id))
            {
                return null;
            }

            var domainSid = this._domainSid;

            if (domainSid == null)
            {
                DiagContext.Instance.TraceWarning("Unable to resolve domain SID.");

                return null;
            }

            // The id is split into four bytes, least significant first, as a relative id. For
            // example, 1105 (0x451) gives 0x51, 0x04, 0x00, 0x00.
            var groupRid = new[] { (byte)((id) & 0xFF), (byte)((id >> 8) & 0xFF), (byte)((id >> 16) & 0xFF), (byte)((id >> 24) & 0xFF) };

            var groupSid = domainSid.Concat(groupRid).ToArray();

            // In the binary SID layout, byte 1 holds the sub-authority count. Appending one
            // relative id therefore raises it by one, so the result is the domain SID plus one
            // sub-authority.
            groupSid[1] = (byte)(groupSid[1] + 1);
            
            return groupSid;
        }

        private static byte[] GetSid(SearchResultEntry entry)
        {
            var sidAttr = entry[ObjectSidAttribute];

            if (sidAttr == null || sidAttr.Count <= 0)
            {
                return null;
            }

            // It returns only the first value, and only when that value is a byte array; otherwise
            // it returns null.
            return sidAttr.Values[0] as byte[];
        }

        private static string[] GetMemberOf(SearchResultEntry entry)
        {
            // Values are gathered from every attribute whose name matches memberof in any case.
            // The result is an empty array when there are none.
            return entry.Attributes
                .Where(x => string.Compare(x.Name, MemberOfAttribute, StringComparison.OrdinalIgnoreCase) == 0)
                .SelectMany(x => x.StringValues)
                .ToArray();
        }

        /// <summary>
        /// Two null arrays are equal. Otherwise the lengths must match, and the loop returns false
        /// at the first differing byte.
        /// </summary>
        private static bool AreEqual(byte[] x, byte[] y)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            if (x.Length != y.Length)
            {
                return false;
            }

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
