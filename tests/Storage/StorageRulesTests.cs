/*
 * Exercises the storage service and the document store's rules against an in-process
 * StorageServer, which each test gets fresh and disposes afterwards. StorageServiceTests signs in
 * an administrator before each test and uses that token through the REST helpers and the storage
 * client. It checks licences, the info routes, export and import, and how route errors surface.
 * StorageRulesTests works mostly through sessions opened as Users.LocalAdmin to check the name and
 * reference triggers, the switch that keeps non-administrators from sharing with Everyone, and the
 * schema updaters run when an older store is opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Storage;
using TeslaDb.Client;
using TeslaDb.Common;
using Xunit;

namespace QuaveRen.Tests.Storage
{
    public sealed class StorageServiceTests : IDisposable
    {
        private readonly StorageServer _server = new StorageServer();
        private readonly string _token;

        public StorageServiceTests()
        {
            // The constructor runs before every test, so each test has its own store with this
            // administrator and a fresh token.
            _server.AddUser("admin", "secret1", "Administrator");
            _token = _server.Login("admin", "secret1");
        }

        public void Dispose() => _server.Dispose();

        /// <summary>The licences routes ask the licence manager; without a valid licence nothing new is stored.</summary>
        [Fact]
        public void LicencesRoutesAskTheLicenceManager()
        {
            // With the licence status set to Invalid, listing returns nothing, the status route
            // reports Invalid and adding a licence throws.
            _server.Licenses.Status = LicenseStatus.Invalid;
            var api = _server.Api_(_token);
            Assert.Empty((JArray)api.Json("GET", "licenses", null));
            var id = Guid.NewGuid();
            Assert.Equal("Invalid", api.Json("GET", "licenses/" + id + "/status", null).Value<string>());
            Assert.Throws<InvalidOperationException>(() => api.Json("POST", "licenses", new { serialKey = "ABC", activationKey = "", licenseKey = "" }));
            // Calls records each request in order, with the serial key attached to the add,
            // showing that every route reached the manager.
            Assert.Equal(new[] { "GetLicenses", "GetLicenseStatus", "AddLicense ABC" }, _server.Licenses.Calls.ToArray());

            // Uploads are refused too while the licence is invalid, with InvalidLicense in the
            // message.
            var refused = Assert.Throws<InvalidOperationException>(() =>
                _server.Client(_token).Upload<Report>(Files.Of(Files.Report), new UploadOptions { Name = "Sales" }));
            Assert.Contains("InvalidLicense", refused.Message);
        }

        /// <summary>Server info and the current user's info.</summary>
        [Fact]
        public void ServerAndUserInfo()
        {
            var api = _server.Api_(_token);
            Assert.False(string.IsNullOrEmpty(api.Json("GET", "serverinfo", null).Value<string>("Version")));
            // The current-user route is reached through the storage client's RestClient with the
            // same token.
            var user = _server.Client(_token).RestClient.Json("GET", "users/current/info", null);
            Assert.Equal("admin", user.Value<string>("Name"));
            Assert.Contains("Administrator", user["Roles"].Values<string>());
        }

        /// <summary>Export of the store and import of the export into a new store.</summary>
        [Fact]
        public void StoreIsExportedAndImportedIntoANewOne()
        {
            var client = _server.Client(_token);
            var report = client.Upload<Report>(Files.Of(Files.Report), new UploadOptions { Name = "Sales" });
            var export = new FileInfo(Path.Combine(_server.Directory, "export.zip"));
            // The export runs in an IRootSession and is written as a zip into the server's folder,
            // and new StorageServer(export) then loads it.
            using (var session = _server.Box.Store.OpenSession<IRootSession>(Users.LocalAdmin))
            using (var file = export.Create())
                session.Export(file, new ExportOptions { Zip = true });

            using (var copy = new StorageServer(export))
            {
                using (var session = copy.Box.Store.OpenSession(Users.LocalAdmin))
                {
                    var imported = session.GetCollection<Report>().Scan().Single();
                    Assert.Equal("Sales", imported.Value.Name);
                    // The content survives the round trip as well: the stored definition still
                    // holds the Year parameter from Files.Report.
                    Assert.Contains("ReportParameter", new StreamReader(session.GetContent(imported)).ReadToEnd());
                    Assert.Contains("admin", session.GetCollection<User>().Select(u => u.Name));
                }
            }
        }

        /// <summary>Route errors reach the client as the store's exceptions; routes that need the controller say so.</summary>
        [Fact]
        public void RouteErrorsReachTheClient()
        {
            var client = _server.Client(_token);
            // Reading a missing id through the session gives null, while Download of the same id
            // throws DocumentNotFoundException.
            Assert.Null(client.Session.Get<Report>("0123456789abcdef01234567"));
            Assert.Throws<DocumentNotFoundException>(() => client.Download<Report>("0123456789abcdef01234567", null));
            // A forged token fails authentication, while a null token is anonymous and is denied
            // the write.
            Assert.Throws<AuthenticationException>(() => _server.Client("forged").Session.GetCollection<Report>().Scan());
            Assert.Throws<AccessDeniedException>(() => _server.Client(null).Session.GetCollection<Report>().Add(new Report { Name = "Anonymous" }));
            // The caching route depends on IControllerService, and the error that reaches the
            // client names that service.
            var noController = Assert.Throws<InvalidOperationException>(() => client.RestClient.Json("GET", "reports/0123456789abcdef01234567/caching", null));
            Assert.Contains("IControllerService", noController.Message);
            // An unknown route surfaces as a plain WebException carrying 404.
            var missing = Assert.Throws<WebException>(() => client.RestClient.Json("GET", "no/such/route/here", null));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
        }
    }

    public sealed class StorageRulesTests : IDisposable
    {
        private readonly StorageServer _server = new StorageServer();

        public void Dispose() => _server.Dispose();

        /// <summary>The store's triggers: names are checked, a data source in use stays.</summary>
        [Fact]
        public void TriggersGuardNamesAndReferences()
        {
            using (var session = _server.Box.Store.OpenSession(Users.LocalAdmin))
            {
                var reports = session.GetCollection<Report>();
                reports.Add(new Report { Name = "Sales" });
                // A second report named Sales hits the duplicate trigger, and "a/b" breaks the
                // name character rule. A Tag whose name is only whitespace fails with a different
                // code, InvalidDocumentName.
                Assert.Equal("DuplicateDocumentName", Assert.Throws<ArsException>(() => reports.Add(new Report { Name = "Sales" })).ErrorCode);
                Assert.Equal("InvalidName", Assert.Throws<ArsException>(() => reports.Add(new Report { Name = "a/b" })).ErrorCode);
                Assert.Equal("InvalidDocumentName", Assert.Throws<ArsException>(() => session.GetCollection<Tag>().Add(new Tag { Name = " " })).ErrorCode);

                var source = session.GetCollection<DataSource>().Add(new DataSource { Name = "Db" });
                session.GetCollection<DataSet>().Add(new DataSet { Name = "Orders", DataSourceId = source });
                // A data set must point at an existing data source, and removing a source that a
                // data set still uses is refused with DataSourceIsUsed.
                Assert.Throws<DocumentNotFoundException>(() => session.GetCollection<DataSet>().Add(new DataSet { Name = "Lost", DataSourceId = "0123456789abcdef01234567" }));
                Assert.Equal("DataSourceIsUsed", Assert.Throws<ArsException>(() => session.GetCollection<DataSource>().Remove(source)).ErrorCode);
            }
        }

        /// <summary>With the Everyone role switched off for the site, a non-administrator cannot share with Everyone.</summary>
        [Fact]
        public void EveryoneRoleCanBeSwitchedOffForNonAdministrators()
        {
            _server.Configuration.Set(QuaveRen.Server.Configuration.ConfigurationSection.Site, new System.Collections.Generic.Dictionary<string, string> { ["IsEveryoneRoleDisabled"] = "True" });
            _server.AddUser("bob", "secret2");
            DocumentId id;
            using (var session = _server.Box.Store.OpenSession(Users.LocalAdmin))
            {
                id = session.GetCollection<Report>().Add(new Report { Name = "Sales" });
                // bob gets every operation through his own user$bob entry, so the dropped Everyone
                // entry below comes from the site rule and not from missing rights.
                session.ReplaceAcl<Report>(id, new[] { new AccessControlEntry("user$bob", Operations.All) });
                session.ApplyChanges();
            }
            var bob = _server.Client(_server.Login("bob", "secret2"));
            bob.RestClient.Patch("reports/" + id + "/permissions", new[] { new { Role = "Everyone", Operations = 1 }, new { Role = "Sales", Operations = 1 } });
            // After the patch the Everyone entry is absent, Sales has been added and bob's own
            // entry remains. Sorting the roles fixes the order for the comparison.
            Assert.Equal(new[] { "Sales", "user$bob" }, bob.Session.RetrieveAcl<Report>(id).Select(e => e.Role).OrderBy(r => r).ToArray());
        }

        /// <summary>An older store is brought to the current schema by the updaters; an unknown one is refused.</summary>
        [Fact]
        public void OlderStoreIsUpdated()
        {
            using (var session = _server.Box.Store.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                session.GetCollection<Report>().Add(new Report { Name = "Sales" });
                // Writing version 14 and then disposing the box closes the store, so it can be
                // reopened from DbFile as an older one.
                session.SetDbVersion(14);
                session.ApplyChanges();
            }
            _server.Box.Dispose();

            using (var store = ArsDocumentStore.Create(_server.Services, false, _server.DbFile))
            using (var session = store.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                // Opening runs the updaters from 14 to 17 and keeps the data; version 9 is then
                // written.
                Assert.Equal(17, session.DbVersion());
                Assert.Equal("Sales", session.GetCollection<Report>().Single().Name);
                session.SetDbVersion(9);
                session.ApplyChanges();
            }
            // Assert.Throws matches the exact type, so opening the store at version 9 must throw
            // System.Exception itself and not a subclass.
            Assert.Throws<Exception>(() => ArsDocumentStore.Create(_server.Services, false, _server.DbFile).Dispose());
            // Box was disposed by hand above and is cleared here.
            _server.Box = null;
        }
    }
}
