/*
 * Tests the Active Directory security provider with Directory, an in-memory object that is both
 * the connection factory and the connection. A search gets an answer only when its base DN plus
 * "?" plus filter matches a key in Answers exactly, and every key asked is recorded in Asked.
 * Binds are checked against Passwords. The login test seeds the domain, schema-version, user and
 * group lookups, then binds as Ann and maps the returned groups to roles. The factory test
 * connects for real to a port where nothing answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ActiveDirectorySecurityProvider;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Ldap;
using QuaveRen.Server.ActiveDirectorySecurityProvider.Provider.ActiveDirectory;
using Xunit;

namespace QuaveRen.Tests.Ldap
{
    /// <summary>
    /// The Active Directory provider through its own code with a scripted connection (no Active
    /// Directory server runs here): the connection answers only the filters an AD schema expects.
    /// </summary>
    public class ActiveDirectoryProviderTests
    {
        const string Domain = "DC=corp,DC=test";
        const string AnnDn = "CN=Ann,CN=Users," + Domain;
        /// <summary>
        /// Returned by the domain search, and used by Rid as the prefix of every group SID.
        /// </summary>
        static readonly byte[] DomainSid = { 1, 4, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 0xAA, 0, 0, 0, 0xBB, 0, 0, 0, 0xCC, 0, 0, 0 };

        /// <summary>
        /// Each value is stored both as UTF-8 bytes, converted to sbyte arrays, and as the original
        /// string.
        /// </summary>
        internal static DirectoryAttribute Attr(string name, params string[] values) =>
            new DirectoryAttribute(name, values.Select(x => System.Text.Encoding.UTF8.GetBytes(x).Select(b => (sbyte)b).ToArray()).ToArray(), values);

        /// <summary>
        /// One binary value, whose string form is the text "binary".
        /// </summary>
        static DirectoryAttribute Sid(byte[] sid) =>
            new DirectoryAttribute("objectSid", new[] { sid.Select(x => (sbyte)x).ToArray() }, new[] { "binary" });

        internal static SearchResultEntry Entry(string dn, params DirectoryAttribute[] attrs) => new SearchResultEntry(dn, attrs);

        /// <summary>
        /// memberOf lists the group's parents; Sales lists Report Admins, so Report Admins is
        /// reached only through that chain.
        /// </summary>
        static SearchResultEntry Group(string cn, byte[] sid, params string[] memberOf) =>
            Entry("CN=" + cn + ",CN=Users," + Domain, Attr("objectCategory", "CN=Group,CN=Schema,CN=Configuration," + Domain),
                Attr("cn", cn), Sid(sid), Attr("memberOf", memberOf));

        /// <summary>A group SID: the domain SID with one more sub-authority, the relative id (little-endian).</summary>
        static byte[] Rid(byte low, byte high) => new byte[] { 1, 5 }.Concat(DomainSid.Skip(2)).Concat(new byte[] { low, high, 0, 0 }).ToArray();

        internal sealed class Directory : ILdapConnectionFactory, ILdapConnection
        {
            public readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();
            public readonly Dictionary<string, SearchResultEntry[]> Answers = new Dictionary<string, SearchResultEntry[]>();
            public readonly List<string> Asked = new List<string>();
            public string Host;

            public ILdapConnection Create() => this;
            /// <summary>
            /// Records host:port, letting the test check how the server URL was split.
            /// </summary>
            public void Connect(string host, int port) { Host = host + ":" + port; }

            /// <summary>
            /// Throws for an unknown DN or a wrong password; that throw is the only signal of a
            /// failed bind.
            /// </summary>
            public void Bind(string dn, string password)
            {
                if (!Passwords.TryGetValue(dn, out var p) || p != password)
                    throw new InvalidOperationException("Invalid credentials");
            }

            /// <summary>
            /// Returns null for any key that was not seeded, so a filter built with different text
            /// gets no answer.
            /// </summary>
            public SearchResponse Search(SearchRequest request)
            {
                var key = request.DistinguishedName + "?" + request.Filter;
                Asked.Add(key);
                return Answers.TryGetValue(key, out var entries) ? new SearchResponse(entries) : null;
            }
        }

        [Fact]
        public void LogsInAndMapsGroupsThroughSidsAndChainRule()
        {
            var directory = new Directory();
            directory.Passwords["svc@corp.test"] = "svc-pw";
            directory.Passwords[AnnDn] = "ann-pw";
            // The domain search supplies the domain SID from which the escaped group filter is
            // built.
            directory.Answers[Domain + "?(objectCategory=domain)"] = new[] { Entry(Domain, Sid(DomainSid)) };
            directory.Answers["CN=Schema,CN=Configuration," + Domain + "?(objectclass=*)"] = new[] { Entry("CN=Schema,CN=Configuration," + Domain, Attr("objectVersion", "47")) };
            // The user is looked up by userPrincipalName or displayName with the login name;
            // primaryGroupID 513 and memberOf Sales feed the group search.
            directory.Answers[Domain + "?(&(objectCategory=person)(|(userPrincipalName=ann@corp.test)(displayName=ann@corp.test)))"] = new[]
            {
                Entry(AnnDn, Attr("objectCategory", "CN=Person,CN=Schema,CN=Configuration," + Domain), Attr("displayName", "Ann Example"),
                    Attr("mail", "ann@corp.test"), Attr("userPrincipalName", "ann@corp.test"), Attr("primaryGroupID", "513"),
                    Attr("memberOf", "CN=Sales,CN=Users," + Domain))
            };
            // The primary group SID (domain SID + RID 513 = 0x0201, sub-authority count 5) and the user DN, escaped.
            directory.Answers[Domain + @"?(|(objectSid=\01\05\00\00\00\00\00\05\15\00\00\00\aa\00\00\00\bb\00\00\00\cc\00\00\00\01\02\00\00)(member:1.2.840.113556.1.4.1941:=CN=Ann\2cCN=Users\2cDC=corp\2cDC=test))"] = new[]
            {
                Group("Domain Users", Rid(0x01, 0x02)),
                Group("Sales", Rid(0x50, 0x04), "CN=Report Admins,CN=Users," + Domain),
                Group("Report Admins", Rid(0x51, 0x04)),
                Entry(AnnDn, Attr("objectCategory", "CN=Person,CN=Schema,CN=Configuration," + Domain))
            };

            // The URL has no scheme: host:port, then the base DN after the slash.
            var settings = new ActiveDirectoryLdapSettings(new Dictionary<string, string>
            {
                { "LDAP Server URL", "127.0.0.1:389/" + Domain },
                { "LDAP Admin User", "svc@corp.test" },
                { "LDAP Admin Password", "svc-pw" },
                { "ARS Admin Groups", "Report Admins" },
            });
            // Building the provider already connects, which is why Host is set before any login.
            var provider = new SecurityProvider(settings, new LdapProvider(new ActiveDirectorySearchFacility(settings), directory));
            Assert.Equal("127.0.0.1:389", directory.Host);

            // A wrong password makes Bind throw, and CreateToken returns null.
            Assert.Null(provider.CreateToken("ann@corp.test", "wrong", null));
            var token = provider.CreateToken("ann@corp.test", "ann-pw", null);
            Assert.NotNull(token);
            Assert.Equal("Ann Example", provider.GetUserDescription(token).FriendlyUserName);
            // Role objects come from OpenLdapProviderTests; FilterRoles keeps those the user
            // holds, in their given order. Marketing drops out, while Administrator stays through
            // Report Admins, the configured admin group.
            var roles = new[] { "Administrator", "Sales", "Domain Users", "Marketing" }.Select(x => new OpenLdapProviderTests.Role(x));
            Assert.Equal(new[] { "Administrator", "Sales", "Domain Users" }, provider.FilterRoles(token, roles).Select(x => x.Name));
        }

        [Fact]
        public void FactoryNeedsReachableServer()
        {
            var factory = new ActiveDirectorySecurityProviderFactory();
            // Goes through the factory's own connection to port 1 on loopback; the failure
            // surfaces as a ProviderException with this exact message.
            var e = Assert.Throws<ProviderException>(() => factory.Create(new Dictionary<string, string>
            {
                { "LDAP Server URL", "ldap://127.0.0.1:1/" + Domain },
                { "LDAP Admin User", "svc@corp.test" },
                { "LDAP Admin Password", "svc-pw" },
            }));
            Assert.Equal("Unable to connect to LDAP", e.Message);
        }
    }
}
