/*
 * Base for group search strategies: it holds the required search facility and builds subtree
 * search requests that always ask for the facility's attributes.
 */
using System;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy
{
	abstract class SearchStrategy
	{
		readonly SearchFacilityBase _searchFacility;

		protected SearchStrategy(SearchFacilityBase searchFacility)
		{
			if (searchFacility == null)
				throw new ArgumentNullException("searchFacility");
			_searchFacility = searchFacility;
		}

		protected SearchFacilityBase SearchFacility
		{
			get { return _searchFacility; }
		}

		protected SearchRequest CreateRequest(string baseDn, params string[] attributes)
		{
			// The facility's attributes come first, followed by the extra ones with no duplicates
			// removed; the filter is left null.
			return new SearchRequest(baseDn, null, SearchScope.Subtree, _searchFacility.Attributes.Concat(attributes).ToArray());
		}
	}
}
