/*
 * Group strategy whose filter is SearchFacility.UserGroupFilter with the user's escaped DN at {0}.
 * Result filtering is left to SearchFacility.FilterUserGroups. The Active Directory subclass
 * overrides the filter to also pass the primary group SID.
 */
using System.Collections.Generic;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy
{
    internal class ChainRuleSearchStrategy : GroupSearchStrategy
    {
        public ChainRuleSearchStrategy(SearchFacilityBase searchFacility) : base(searchFacility)
        {
        }

        protected override string CreateGroupFilter(UserInfo userInfo)
        {
            return string.Format(SearchFacility.UserGroupFilter, Utils.EscapeFilterValue(userInfo.Dn));
        }

        protected override IEnumerable<GroupInfo> FilterUserGroups(UserInfo userInfo, IEnumerable<GroupInfo> groups)
        {
            return SearchFacility.FilterUserGroups(userInfo, groups);
        }
    }
    
}
