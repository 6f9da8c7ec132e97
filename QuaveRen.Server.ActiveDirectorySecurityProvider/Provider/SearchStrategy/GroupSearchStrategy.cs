/*
 * Base for strategies that turn a user into an LDAP group search and turn the response into that
 * user's group names. Subclasses supply only the filter and the final group filtering, while this
 * class builds the request and post-processes the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy
{
    internal abstract class GroupSearchStrategy : SearchStrategy
    {
        protected GroupSearchStrategy(SearchFacilityBase searchFacility) : base(searchFacility)
        {
        }

        public SearchRequest CreateRequest(string baseDn, UserInfo userInfo, params string[] attributes)
        {
            var filter = CreateGroupFilter(userInfo);
            // A null filter means no search is made, and the caller gets a null request.
            if (filter == null)
                return null;

            var request = CreateRequest(baseDn, attributes);
            request.Filter = filter;
            request.Attributes.Add("cn");
            return request;
        }

        public IEnumerable<string> ProcessResponse(UserInfo userInfo, SearchResponse response)
        {
            if (userInfo == null || response == null)
                return null;

            var groups = response.Entries.Where(x => SearchFacility.IsGroupEntry(x)).Select((entry) => SearchFacility.MakeGroupInfo(entry));
            var filteredGroups = FilterUserGroups(userInfo, groups);
            var names = filteredGroups.Select(x => x.Name).Distinct(StringComparer.InvariantCultureIgnoreCase);
            // Names are deduplicated and sorted ignoring case, so "Users", "Admins", "admins"
            // gives "Admins", "Users". The query is deferred and runs only when the caller
            // enumerates it.
            return names.OrderBy(x => x, StringComparer.InvariantCultureIgnoreCase);
        }

        protected abstract string CreateGroupFilter(UserInfo userInfo);

        protected abstract IEnumerable<GroupInfo> FilterUserGroups(UserInfo userInfo, IEnumerable<GroupInfo> groups);
    }
}
