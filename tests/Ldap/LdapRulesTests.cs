/*
 * Checks, without a live server, the pieces the LDAP security provider builds on: settings parsing
 * for OpenLDAP and Active Directory, security tickets and their user data cache, group search
 * strategies and the diagnostics wrapper. The Directory, Entry and Attr helpers imported from
 * ActiveDirectoryProviderTests supply entries, passwords and canned answers keyed by
 * "base?filter". Facilities that need the directory, such as the Active Directory one reading the
 * schema version, get an LdapProvider through Initialize before their GroupSearchStrategy is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.OpenLdap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.SearchStrategy;
using Xunit;
using static QuaveRen.Tests.Ldap.ActiveDirectoryProviderTests;

namespace QuaveRen.Tests.Ldap
{
    /// <summary>
    /// The rules the LDAP provider's jobs rest on: settings, the ticket size limit and its cache,
    /// and the group search strategies.
    /// </summary>
    public class LdapRulesTests
    {
        /// <summary>
        /// Builds settings from alternating name/value arguments; a repeated name keeps its last
        /// value.
        /// </summary>
        static OpenLdapSettings OpenLdap(params string[] pairs)
        {
            var d = new Dictionary<string, string>();
            for (var i = 0; i < pairs.Length; i += 2)
                d[pairs[i]] = pairs[i + 1];
            return new OpenLdapSettings(d);
        }

        /// <summary>
        /// Attribute names compare case-insensitively and the group list is always Staff, so two
        /// calls with the same user and value give equal UserData. The ticket and cache tests rely
        /// on that equality.
        /// </summary>
        static UserData Data(string user, string value) =>
            new UserData(user, new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { { "description", value } }, new[] { "Staff" });

        [Fact]
        public void ParsesSettings()
        {
            Assert.Equal("LDAP://127.0.0.1:3890/dc=x", OpenLdap("LDAP Server URL", "127.0.0.1:3890/dc=x").ServerUrl);
            Assert.Equal("LDAP://127.0.0.1/dc=x", OpenLdap("LDAP Server URL", " ldap://127.0.0.1/dc=x ").ServerUrl);
            Assert.Throws<NotSupportedException>(() => OpenLdap("LDAP Server URL", "ldaps://127.0.0.1/dc=x").ServerUrl);
            // An empty value counts as missing, and the message names the setting.
            var e = Assert.Throws<ProviderException>(() => OpenLdap("LDAP Admin User", "").RootUser);
            Assert.Equal("The provider setting 'LDAP Admin User' is required but was not specified.", e.Message);

            // Admin groups are split on ';', trimmed and compared case-insensitively. Once the
            // setting is given, "Administrator" is no longer an admin group, while with no setting
            // "administrator" is.
            var admins = OpenLdap("ARS Admin Groups", "Admins; Ops");
            Assert.True(admins.IsAdmin("ops"));
            Assert.False(admins.IsAdmin("Administrator"));
            Assert.True(OpenLdap().IsAdmin("administrator"));

            // "yes" does not turn the flag on, while "True" and "true" do. A "usercontext."
            // setting becomes a pair of the attribute value and the name after the prefix:
            // (departmentNumber, Dept).
            var defaults = OpenLdap("Use member chain rule group search", "yes", "usercontext.Dept", "departmentNumber");
            Assert.Equal(new[] { "cn", "displayName", "mail" }, new[] { defaults.UserNameAttribute, defaults.UserFriendlyNameAttribute, defaults.UserMailAttribute });
            Assert.False(defaults.UseMemberChainRuleSearch);
            Assert.True(OpenLdap("Use member chain rule group search", "True").UseMemberChainRuleSearch);
            Assert.Equal(new KeyValuePair<string, string>("departmentNumber", "Dept"), defaults.UserContextAttributes.Single());

            // Active Directory keeps fixed attribute names whatever the settings say.
            var ad = new ActiveDirectoryLdapSettings(new Dictionary<string, string> { { "User Name Attribute", "cn" }, { "User Display Name Attribute", "cn" } });
            Assert.Equal(new[] { "userPrincipalName", "displayName", "mail" }, new[] { ad.UserNameAttribute, ad.UserFriendlyNameAttribute, ad.UserMailAttribute });
        }

        [Fact]
        public void TicketCarriesUserDataUpTo4096Characters()
        {
            // Small data is cached and isCached is true, and parsing the ticket gives back equal
            // UserData.
            var small = SecurityTicket.Create("ann", Data("ann", "short"), out var isCached);
            Assert.True(isCached);
            var ticket = SecurityTicket.Parse(small);
            Assert.Equal("ann", ticket.UserName);
            Assert.Equal(Data("ann", "short"), ticket.UserData);

            // A 3000-character description is not cached. The ticket still stays within 4096
            // characters, and parsing it gives the user name with no UserData.
            var big = SecurityTicket.Create("ann", Data("ann", new string('x', 3000)), out isCached);
            Assert.False(isCached);
            Assert.InRange(big.Length, 1, 4096);
            Assert.Null(SecurityTicket.Parse(big).UserData);

            // Parsing an empty string, or a sixteen-character string that is not a ticket, returns
            // null.
            Assert.Null(SecurityTicket.Parse(""));
            Assert.Null(SecurityTicket.Parse("0123456789ABCDEF"));
        }

        [Fact]
        public void CacheSharesEqualDataAndEvictsOldestOrExpired()
        {
            // The cache has a one-day lifetime and a size budget of 1000, which Size is checked
            // against below.
            var cache = new UserDataCache(TimeSpan.FromDays(1), 1000);
            cache.Add("t1", Data("ann", "a"));
            cache.Add("t2", Data("ann", "a"));
            // Equal data added under two tickets is stored once, so both Gets return the same
            // instance.
            Assert.Same(cache.Get("t1"), cache.Get("t2"));
            cache.Add("t3", Data("bob", new string('b', 300)));
            // Remove works per ticket: true the first time, false when repeated. Size drops to 0
            // once every ticket is gone.
            Assert.True(cache.Remove("t2"));
            Assert.False(cache.Remove("t2"));
            Assert.True(cache.Remove("t1"));
            Assert.True(cache.Remove("t3"));
            Assert.Equal(0, cache.Size);

            // Three entries with 200-character descriptions go past the budget. The oldest, t1, is
            // evicted, the newest stays and Size remains within the limit.
            cache.Add("t1", Data("ann", new string('a', 200)));
            cache.Add("t2", Data("bob", new string('b', 200)));
            cache.Add("t3", Data("cid", new string('c', 200)));
            Assert.Null(cache.Get("t1"));
            Assert.NotNull(cache.Get("t3"));
            Assert.InRange(cache.Size, 1, 1000);

            // With a zero lifetime an entry is already expired when read, and no entry stays
            // counted.
            var expired = new UserDataCache(TimeSpan.Zero, 1000);
            expired.Add("t1", Data("ann", "a"));
            Assert.Null(expired.Get("t1"));
            Assert.Equal(0, expired.Count);
        }

        [Fact]
        public void StrategiesBuildGroupFiltersAndPickTheUsersGroups()
        {
            var user = new UserInfo("uid=a,dc=x", new Dictionary<string, string>(), new[] { "cn=A,dc=x", "cn=Gone,dc=x" });

            // The setting "true" picks ChainRuleSearchStrategy.
            var chain = new OpenLdapSearchFacility(OpenLdap("Use member chain rule group search", "true")).GroupSearchStrategy;
            Assert.IsType<ChainRuleSearchStrategy>(chain);
            var request = chain.CreateRequest("dc=x", user, "mail");
            // The filter uses the chain matching rule on the user's DN, with the DN's comma
            // written as \2c.
            Assert.Equal(@"(member:1.2.840.113556.1.4.1941:=uid=a\2cdc=x)", request.Filter);
            // The request carries cn, both membership attributes, objectClass and the extra
            // "mail". They are sorted because the assertion does not depend on attribute order.
            Assert.Equal(new[] { "cn", "ismemberof", "mail", "memberof", "objectClass" }, request.Attributes.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

            // Without the setting, and once initialized, the facility uses AllGroupSearchStrategy,
            // whose filter matches both OpenLDAP group classes.
            var facility = new OpenLdapSearchFacility(OpenLdap());
            facility.Initialize(new LdapProvider(facility, new Directory()));
            var all = facility.GroupSearchStrategy;
            Assert.IsType<AllGroupSearchStrategy>(all);
            Assert.Equal("(|(objectClass=groupOfNames)(objectClass=groupOfUniqueNames))", all.CreateRequest("dc=x", user).Filter);
            var response = new SearchResponse(new[]
            {
                Entry("cn=B,dc=x", Attr("objectClass", "groupOfNames"), Attr("cn", "b")),
                Entry("cn=A,dc=x", Attr("objectClass", "groupOfUniqueNames"), Attr("cn", "A"), Attr("memberOf", "cn=B,dc=x", "cn=C,dc=x")),
                Entry("cn=C,dc=x", Attr("objectClass", "posixGroup"), Attr("cn", "C"), Attr("isMemberOf", "cn=B,dc=x")),
                Entry("cn=D,dc=x", Attr("objectClass", "groupOfNames"), Attr("cn", "D")),
                Entry("uid=a,dc=x", Attr("objectClass", "person"), Attr("cn", "a")),
            });
            // The user lists A and Gone; Gone is not in the response and is dropped. A's memberOf
            // adds B and C, and C's isMemberOf B is already counted. The posixGroup C counts
            // because A reaches it, while D is linked to nothing and the person entry is not a
            // group. Each name comes from cn as stored, hence 'b'.
            Assert.Equal(new[] { "A", "b", "C" }, all.ProcessResponse(user, response));
        }

        [Fact]
        public void ActiveDirectoryBeforeSchema32SearchesAllGroups()
        {
            var directory = new Directory();
            directory.Passwords["svc"] = "pw";
            // Initialize binds with svc/pw and reads objectVersion 31 from the schema entry under
            // the base DN. Below 32, the Active Directory facility searches all groups.
            directory.Answers["CN=Schema,CN=Configuration,DC=corp?(objectclass=*)"] = new[] { Entry("CN=Schema,CN=Configuration,DC=corp", Attr("objectVersion", "31")) };
            var facility = new ActiveDirectorySearchFacility(new ActiveDirectoryLdapSettings(new Dictionary<string, string>()));
            new LdapProvider(facility, directory).Initialize("LDAP://127.0.0.1/DC=corp", "svc", "pw");

            var strategy = facility.GroupSearchStrategy;
            Assert.IsType<AllGroupSearchStrategy>(strategy);
            // "mail" is requested but absent from the entry, so it comes back as an empty string.
            // The entry has primaryGroupID 513, yet PrimaryGroupSid stays null.
            var user = facility.MakeUserInfo(Entry("CN=Ann,DC=corp", Attr("primaryGroupID", "513"), Attr("memberOf", "CN=G,DC=corp")), new[] { "mail" });
            Assert.Equal("(objectCategory=group)", strategy.CreateRequest("DC=corp", user).Filter);
            Assert.Equal("", user.Properties["mail"]);
            Assert.Null(user.PrimaryGroupSid);
        }

        [Fact]
        public void GroupsThatAreMembersOfEachOtherAreWalkedOnce()
        {
            var user = new UserInfo("uid=a,dc=x", new Dictionary<string, string>(), new[] { "cn=A,dc=x" });
            // A is a member of B and B of A. Each entry carries both objectClass and
            // objectCategory so that the OpenLDAP and Active Directory strategies both treat them
            // as groups.
            var cycle = new SearchResponse(new[]
            {
                Entry("cn=A,dc=x", Attr("objectClass", "groupOfNames"), Attr("objectCategory", "group"), Attr("cn", "A"), Attr("memberOf", "cn=B,dc=x")),
                Entry("cn=B,dc=x", Attr("objectClass", "groupOfNames"), Attr("objectCategory", "group"), Attr("cn", "B"), Attr("memberOf", "cn=A,dc=x")),
            });
            var openLdap = new OpenLdapSearchFacility(OpenLdap());
            openLdap.Initialize(new LdapProvider(openLdap, new Directory()));
            // Each group is visited once, so the walk ends and gives A then B.
            Assert.Equal(new[] { "A", "B" }, openLdap.GroupSearchStrategy.ProcessResponse(user, cycle));

            var directory = new Directory();
            directory.Passwords["svc"] = "pw";
            directory.Answers["CN=Schema,CN=Configuration,dc=x?(objectclass=*)"] = new[] { Entry("CN=Schema,CN=Configuration,dc=x", Attr("objectVersion", "31")) };
            var ad = new ActiveDirectorySearchFacility(new ActiveDirectoryLdapSettings(new Dictionary<string, string>()));
            new LdapProvider(ad, directory).Initialize("LDAP://127.0.0.1/dc=x", "svc", "pw");
            Assert.Equal(new[] { "A", "B" }, ad.GroupSearchStrategy.ProcessResponse(user, cycle));
        }

        [Fact]
        public void FailAndAssertTraceMessagesWithBracesAsTheyAre()
        {
            // At level Error, Fail and failed Asserts are written, each prefixed with the switch
            // name. Text with braces is written as it stands, not used as a format string.
            var diag = new DiagContext(new TraceSwitch("QuaveRen.Tests.Ldap", "") { Level = TraceLevel.Error });
            var text = new System.IO.StringWriter();
            var listener = new TextWriterTraceListener(text);
            Trace.Listeners.Add(listener);
            try
            {
                diag.Fail("Filter (cn={0}) has no match.");
                diag.Assert(false, "Group {A} is missing.");
                diag.Assert(true, "Not written {");
            }
            finally
            {
                // Removed in finally so later traces do not reach this writer.
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("QuaveRen.Tests.Ldap: Filter (cn={0}) has no match.", text.ToString());
            Assert.Contains("QuaveRen.Tests.Ldap: Group {A} is missing.", text.ToString());
            Assert.DoesNotContain("Not written", text.ToString());
        }
    }
}
