/*
 * Group strategy that asks for every group through SearchFacility.AllGroupFilter, whatever the
 * user. It then passes the results, together with the user, to SearchFacility.FilterUserGroups to
 * be narrowed.
 */
using System.Collections.Generic;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy
{
    internal class AllGroupSearchStrategy : GroupSearchStrategy
    {
        public AllGroupSearchStrategy(SearchFacilityBase searchFacility) : base(searchFacility)
        {
        }

        protected override string CreateGroupFilter(UserInfo userInfo)
        {
            return SearchFacility.AllGroupFilter;
        }

        protected override IEnumerable<GroupInfo> FilterUserGroups(UserInfo userInfo, IEnumerable<GroupInfo> groups)
        {
            return SearchFacility.FilterUserGroups(userInfo, groups);
        }
    }
}
