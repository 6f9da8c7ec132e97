/*
 * Supplies the OpenLDAP-specific parts that the LDAP search code plugs in: filters for finding a
 * user and groups, the attributes to request, and how a search entry becomes a UserInfo or
 * GroupInfo. Group membership comes from every attribute whose name contains memberof.
 * FilterUserGroups follows those DN links through the supplied groups to collect both direct and
 * inherited groups. Initialize must run before MakeGroupInfo, which reads the group name attribute
 * from the stored provider. The group search strategy is picked from the settings once, the first
 * time it is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.OpenLdap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
	sealed class OpenLdapSearchFacility : SearchFacilityBase
	{
		const string DefaultUserNameAttribute = "cn";
		const string ObjectClassAttribute = "objectClass";
	    const string MemberOfAttribute = "memberof";
        const string IsMemberOfAttribute = "ismemberof";
		static readonly string FilterAllGroup = String.Format("({0}=group*)", ObjectClassAttribute);
		static readonly string FilterUser = String.Format("({0}=person)", ObjectClassAttribute);
		/// <summary>
		/// Unlike the two filters above, this is a format string with a {0} placeholder rather than
		/// a finished filter.
		/// </summary>
		static readonly string FilterUserGroup = "(member:1.2.840.113556.1.4.1941:={0})";
		/// <summary>
		/// Every search requests these so that IsGroupEntry and GetMemberOf have the data they
		/// read; SearchStrategy.CreateRequest puts them ahead of its own attribute list.
		/// </summary>
		static readonly string[] Attrs = { ObjectClassAttribute, MemberOfAttribute, IsMemberOfAttribute };

		LdapProvider _provider;
		GroupSearchStrategy _groupSearchStrategy;

		public OpenLdapSearchFacility(OpenLdapSettings settings)
			: base(settings)
		{
		}

		#region Implementation of SearchFacilityBase

		public override void Initialize(LdapProvider provider)
		{
			_provider = provider;
		}

		public override string BuildUserFilter(string username)
		{
			var attr = String.IsNullOrEmpty(Settings.UserNameAttribute) ? DefaultUserNameAttribute : Settings.UserNameAttribute;
			// The username is escaped before it is inserted; with no attribute configured, a
			// lookup for jdoe yields (&(objectClass=person)(cn=jdoe)).
			return String.Format("(&{0}({1}={2}))", FilterUser, attr, Utils.EscapeFilterValue(username));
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
			var attribute = entry[ObjectClassAttribute];
			if (attribute == null)
				return false;
			// This is a case-insensitive substring match, so any objectClass value containing
			// group counts, which matches the group* prefix used in FilterAllGroup.
			return attribute.StringValues.Any(x => x.IndexOf("group", StringComparison.OrdinalIgnoreCase) >= 0);
		}

		public override UserInfo MakeUserInfo(SearchResultEntry entry, IEnumerable<string> attributes)
		{
			// Requested attributes that are missing from the entry map to an empty string, and the
			// keys compare case-insensitively.
			var attrs = attributes.ToDictionary(x => x, x => entry.GetString(x) ?? "", StringComparer.InvariantCultureIgnoreCase);
			var memberof = GetMemberOf(entry);
			return new UserInfo(entry.DistinguishedName, attrs, memberof);
		}

		public override GroupInfo MakeGroupInfo(SearchResultEntry entry)
		{
			var name = entry.GetString(_provider.GroupNameAttribute);
			var memberof = GetMemberOf(entry);
			return new GroupInfo(entry.DistinguishedName, name, memberof);
		}

		public override IEnumerable<GroupInfo> FilterUserGroups(UserInfo user, IEnumerable<GroupInfo> groups)
		{
			// ToDictionary throws if two groups share a DN, compared case-insensitively.
			var groupByDn = groups.ToDictionary(x => x.Dn, x => x, StringComparer.InvariantCultureIgnoreCase);
			return GetGroupsByDn(groupByDn, user.MemberOf);
		}

		public override GroupSearchStrategy GroupSearchStrategy
		{
			get
			{
				// The strategy is built on first access and then reused, so the chain-rule setting
				// is read only once per instance.
				if (_groupSearchStrategy == null)
					_groupSearchStrategy = Settings.UseMemberChainRuleSearch 
                        ? (GroupSearchStrategy)new ChainRuleSearchStrategy(this) 
                        : new AllGroupSearchStrategy(this);

			    return _groupSearchStrategy;
			}
		}

		#endregion

		OpenLdapSettings Settings
		{
			get { return (OpenLdapSettings)base.Settings; }
		}

		/// <summary>
		/// Follows memberOf links recursively, yielding direct groups first and then their parents;
		/// a group can appear more than once, and a group already on the current path is skipped,
		/// so a membership cycle ends.
		/// </summary>
		static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn, IEnumerable<string> memberof)
		{
			return GetGroupsByDn(groupByDn, memberof, new HashSet<string>(StringComparer.InvariantCultureIgnoreCase));
		}

		static IEnumerable<GroupInfo> GetGroupsByDn(IDictionary<string, GroupInfo> groupByDn, IEnumerable<string> memberof, HashSet<string> path)
		{
			if (memberof != null)
			{
				foreach (var dn in memberof)
				{
					GroupInfo group;
					// DNs that are not among the supplied groups are dropped; Add returns false
					// when the group is already on the current path, for example user memberOf A,
					// A memberOf B, B memberOf A yields A then B and stops there.
					if (!groupByDn.TryGetValue(dn, out group) || !path.Add(group.Dn))
						continue;
					yield return group;
					foreach (var inner in GetGroupsByDn(groupByDn, group.MemberOf, path))
						yield return inner;
					// Removing the group after its subtree lets another branch reach it again:
					// with user memberOf A and C, both memberOf B, B is yielded twice.
					path.Remove(group.Dn);
				}
			}
		}

		static string[] GetMemberOf(SearchResultEntry entry)
		{
			// The name match is a substring test, so values of both memberof and ismemberof are
			// gathered and concatenated without removing duplicates.
			return entry.Attributes
				.Where(x => x.Name.IndexOf(MemberOfAttribute, StringComparison.OrdinalIgnoreCase) >= 0)
				.SelectMany(x => x.StringValues)
				.ToArray();
		}
	}
}
