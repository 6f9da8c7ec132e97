/*
 * Chain-rule group strategy that fills SearchFacility.UserGroupFilter with the user's primary
 * group SID at {0} and the escaped user DN at {1}. Group filtering is inherited unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy
{
    internal class ActiveDirectoryChainRuleSearchStrategy : ChainRuleSearchStrategy
    {
        public ActiveDirectoryChainRuleSearchStrategy(SearchFacilityBase searchFacility) : base(searchFacility)
        {
        }

        protected override string CreateGroupFilter(UserInfo userInfo)
        {
            return string.Format(SearchFacility.UserGroupFilter,
                ConvertPrimaryGroupSid(userInfo.PrimaryGroupSid),
                Utils.EscapeFilterValue(userInfo.Dn));
        }

        // Converts from a byte array to a string of escaped hex bytes
        private static string ConvertPrimaryGroupSid(IEnumerable<byte> primaryGroupSid)
        {
            // Each byte becomes a backslash and two lowercase hex digits, the LDAP filter escape
            // for binary values: bytes 0x01, 0xAB give "\01\ab".
            return string.Join("" , primaryGroupSid.Select(x => @"\" + x.ToString("x2")).ToArray());
        }
    }
}
