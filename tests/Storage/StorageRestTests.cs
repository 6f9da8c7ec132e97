/*
 * Tests of a storage server reached over its REST interface. xUnit builds a new instance of each
 * class for every test and disposes it afterward, so each test gets its own StorageServer with its
 * own users. Users are added, then logged in for a token, and the token opens either a raw JSON
 * API or a storage client that offers a document session and a REST client. Some tests seed data
 * straight through the server's store with a local admin session and then check what REST callers
 * see.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using Xunit;

namespace QuaveRen.Tests.Storage
{
    public sealed class StorageRestTests : IDisposable
    {
        /// <summary>
        /// Created with the test instance, so the users and documents of one test never reach
        /// another.
        /// </summary>
        private readonly StorageServer _server = new StorageServer();

        public StorageRestTests()
        {
            // The admin user gets the extra "Administrator" argument and bob none; only bob is
            // used below.
            _server.AddUser("admin", "secret1", "Administrator");
            _server.AddUser("bob", "secret2");
        }

        public void Dispose() => _server.Dispose();

        /// <summary>Log in with a user of the default security provider, check the token, log out.</summary>
        [Fact]
        public void UserLogsInChecksTokenAndLogsOut()
        {
            // Login answers a token for the right password and null for a wrong one.
            var token = _server.Login("bob", "secret2");
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Null(_server.Login("bob", "wrong"));

            // While the token is valid, accounts/check reports authorized 1. After the token is
            // posted to accounts/logout, the same API object gets 0, so the server, not the
            // client, forgets the token.
            var api = _server.Api_(token);
            Assert.Equal(1, api.Json("GET", "accounts/check", null).Value<int>("authorized"));
            Assert.Equal("bob", _server.Client(token).GetCurrentUser().Name);

            api.Json("POST", "accounts/logout", new { token });
            Assert.Equal(0, api.Json("GET", "accounts/check", null).Value<int>("authorized"));
        }
    }
}
namespace QuaveRen.Tests.Storage
{
    using QuaveRen.Server.Errors;
    using Resource = QuaveRen.Server.Documents.Resource;

    public sealed class StorageDocumentTests : IDisposable
    {
        private readonly StorageServer _server = new StorageServer();
        /// <summary>
        /// Logged in once in the constructor; every step of a test acts as this administrator.
        /// </summary>
        private readonly RestStorageClient _admin;

        public StorageDocumentTests()
        {
            _server.AddUser("admin", "secret1", "Administrator");
            _admin = _server.Client(_server.Login("admin", "secret1"));
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Upload (validated and described), list, download, rename and delete a report, a theme,
        /// a style and an image; a file that is no report is refused with the validation errors, the default theme is not deleted.
        /// </summary>
        [Fact]
        public void AdminUploadsListsDownloadsRenamesAndDeletesDocuments()
        {
            // Type and IsParametrized are read by the server from the uploaded file, not from the
            // options.
            var report = _admin.Upload<Report>(Files.Of(Files.Report), new UploadOptions { Name = "Sales", Description = "by year" });
            Assert.Equal(ReportType.Rdl, report.Value.Type);
            Assert.True(report.Value.IsParametrized);
            var theme = _admin.Upload<Theme>(Files.Of(Files.Theme), new UploadOptions { Name = "Blue" });
            Assert.Equal("#4F81BD", theme.Value.Accent1);
            // A second upload under a taken name with CreateNew gets the suffix "(1)" while the
            // first keeps "Blue".
            var copy = _admin.Upload<Theme>(Files.Of(Files.Theme), new UploadOptions { Name = "Blue", OverwriteBehavior = OverwriteBehavior.CreateNew });
            Assert.Equal(new[] { "Blue", "Blue (1)" }, new[] { _admin.Session.Get<Theme>(theme.Id).Value.Name, copy.Value.Name });
            // Making this theme the default is what makes its removal fail further down with
            // CannotDeleteDefaultTheme.
            _admin.RestClient.Put("themes/default", new { id = theme.Id.ToString() });
            Assert.True(_admin.Session.Get<Theme>(theme.Id).Value.IsDefault);
            var style = _admin.Upload<ReportStyle>(Files.Of(Files.Style), new UploadOptions { Name = "Plain" });
            // An image is uploaded from raw bytes with an explicit MimeType; its download must
            // give back the same bytes.
            var image = _admin.Upload<Resource>(new MemoryStream(Files.Png), new UploadOptions { Name = "logo.png", MimeType = "image/png" });
            Assert.Equal("image/png", image.Value.MimeType);

            // Malformed XML is refused with a ValidationException whose result lists the errors.
            // The listing below shows that only "Sales" was stored.
            var refused = Assert.Throws<ValidationException>(() => _admin.Upload<Report>(Files.Of("<not a report"), new UploadOptions { Name = "Broken" }));
            Assert.NotEmpty(refused.Result.Errors);

            var reports = _admin.Session.GetCollection<Report>();
            Assert.Equal(new[] { "Sales" }, reports.Scan().Select(r => r.Value.Name).ToArray());
            Assert.Contains("Blue", _admin.Session.GetCollection<Theme>().Select(t => t.Name).ToArray());
            Assert.Equal(Files.Png, ReadAll(_admin.Download<Resource>(image.Id, null)));
            Assert.Contains("ReportParameter", Encoding.UTF8.GetString(ReadAll(_admin.Download<Report>(report.Id, null))));

            // Renaming takes the stored value, changes its Name and writes it back under the same
            // id.
            var renamed = report.Value;
            renamed.Name = "Sales 2024";
            reports.Update(report.Id, renamed);
            Assert.Equal("Sales 2024", reports.Get(report.Id).Value.Name);

            // The report and the style are removed, but the default theme's removal throws. The
            // scan and the Get then confirm both removals.
            reports.Remove(report.Id);
            var refusal = Assert.Throws<InvalidOperationException>(() => _admin.Session.GetCollection<Theme>().Remove(theme.Id));
            Assert.Contains("CannotDeleteDefaultTheme", refusal.Message);
            _admin.Session.GetCollection<ReportStyle>().Remove(style.Id);
            Assert.Empty(reports.Scan());
            Assert.Null(_admin.Session.Get<ReportStyle>(style.Id));

            // Both textboxes drill through to a report named "Self", the name it is uploaded
            // under; the upload still succeeds and keeps that name.
            var link = "<Action><Drillthrough><ReportName>Self</ReportName></Drillthrough></Action>";
            var self = Files.Report.Replace("<ReportItems />", "<ReportItems><Textbox Name=\"a\">" + link + "<Value>a</Value></Textbox><Textbox Name=\"b\">" + link + "<Value>b</Value></Textbox></ReportItems>");
            Assert.Equal("Self", _admin.Upload<Report>(Files.Of(self), new UploadOptions { Name = "Self" }).Value.Name);
        }

        /// <summary>A document's permissions: read them, share it with a role, replace them.</summary>
        [Fact]
        public void AdminReadsSharesAndReplacesPermissions()
        {
            // Bob is added with the "Sales" argument, and a role of that name is created, so
            // sharing with the role reaches him.
            _server.AddUser("bob", "secret2", "Sales");
            _admin.Session.GetCollection<Role>().Add(new Role("Sales"));
            var bob = _server.Client(_server.Login("bob", "secret2"));
            var report = _admin.Upload<Report>(Files.Of(Files.Report), new UploadOptions { Name = "Sales" });
            Assert.Empty(bob.Session.GetCollection<Report>().Scan());

            // Kept for the restore below. At first the list holds one entry, the uploader's
            // personal role "user$admin".
            var acl = _admin.Session.RetrieveAcl<Report>(report.Id).ToArray();
            Assert.Equal("user$admin", Assert.Single(acl).Role);

            // Patching adds a Read entry for Sales next to the owner's. Bob can now read the
            // report but not update it.
            _admin.RestClient.Patch("reports/" + report.Id + "/permissions", new[] { new { Role = "Sales", Operations = "Read" } });
            Assert.Equal(2, _admin.Session.RetrieveAcl<Report>(report.Id).Count());
            Assert.Equal("Sales", bob.Session.Get<Report>(report.Id).Value.Name);
            Assert.Throws<AccessDeniedException>(() => bob.Session.GetCollection<Report>().Update(report.Id, report.Value));

            // Writing back the saved list drops the Sales entry, and bob is denied even a read.
            _admin.Session.ReplaceAcl<Report>(report.Id, acl);
            Assert.Throws<AccessDeniedException>(() => bob.Session.Get<Report>(report.Id));
        }

        /// <summary>Tags: create, list, count, assign to a document, delete.</summary>
        [Fact]
        public void AdminCreatesListsCountsAssignsAndDeletesTags()
        {
            var report = _admin.Upload<Report>(Files.Of(Files.Report), new UploadOptions { Name = "Sales" });
            // Post answers the new tag's id. Posting the same name again yields "Finance (1)", as
            // the listing shows.
            var finance = _admin.RestClient.Post("tags", new { Name = "Finance", IsSystem = true }).ToString();
            _admin.RestClient.Post("tags", new { Name = "Finance", IsSystem = true });
            var names = ((JArray)_admin.RestClient.Json("GET", "tags", null)).Select(t => t["Value"].Value<string>("Name")).ToArray();
            Assert.Equal(new[] { "Finance", "Finance (1)" }, names);
            Assert.Equal(2, _admin.RestClient.Json("GET", "tags/count", null).Value<int>("value"));
            // With personalQuery=true the listing still holds both tags.
            Assert.Equal(2, ((JArray)_admin.RestClient.Json("GET", "tags?personalQuery=true", null)).Count);

            // The tag is assigned once by a single id and once by a list holding the report and an
            // id not in the store. Afterwards the report carries the tag exactly once.
            _admin.RestClient.Post("tags/assign", new { collection = "reports", id = report.Id.ToString(), tags = new[] { finance } });
            _admin.RestClient.Post("tags/assign", new { collection = "reports", ids = new[] { report.Id.ToString(), "0123456789abcdef01234567" }, tags = new[] { finance } });
            Assert.Equal(new[] { finance }, _admin.Session.Get<Report>(report.Id).Value.Tags.Select(t => t.ToString()).ToArray());

            // DELETE answers true, and the deleted tag disappears from the count and from the
            // report's Tags.
            Assert.True(_admin.RestClient.Json("DELETE", "tags/" + finance, null).Value<bool>());
            Assert.Equal(1, _admin.RestClient.Json("GET", "tags/count", null).Value<int>("value"));
            Assert.Empty(_admin.Session.Get<Report>(report.Id).Value.Tags);
        }

        /// <summary>
        /// Deleting two reports that list each other, or one that lists itself, as subreports is
        /// refused as any delete of a used subreport, and the reports stay.
        /// </summary>
        [Fact]
        public void DeletingReportsThatListEachOtherAsSubreportsIsRefused()
        {
            // Seeded through the store directly. A and B list each other as subreports, and Self
            // lists itself. ApplyChanges commits all of it.
            using (var session = _server.Box.Store.OpenSession(Users.LocalAdmin))
            {
                var reports = session.GetCollection<Report>();
                DocumentId a = reports.Add(new Report { Name = "A" }), self = reports.Add(new Report { Name = "Self" });
                var b = reports.Add(new Report { Name = "B", SubreportIds = new[] { a } });
                reports.Update(a, new Report { Name = "A", SubreportIds = new[] { b } });
                reports.Update(self, new Report { Name = "Self", SubreportIds = new[] { self } });
                session.ApplyChanges();
            }
            // The delete by selector, matching only Self, and the delete of the whole collection
            // both throw with SubreportIsUsed, and all three reports are still there.
            foreach (var url in new[] { "reports?selector=" + Uri.EscapeDataString("{\"Name\":\"Self\"}"), "reports" })
                Assert.Contains("SubreportIsUsed", Assert.Throws<InvalidOperationException>(() => _admin.RestClient.Json("DELETE", url, null)).Message);
            Assert.Equal(3, _admin.Session.GetCollection<Report>().Scan().Count());
        }

        /// <summary>An administrator who deletes a user removes that user's document tag records and keeps his own.</summary>
        [Fact]
        public void DeletingAUserRemovesItsDocumentTagRecords()
        {
            _server.AddUser("bob", "secret2");
            // A user's personal role is made by the first request the user signs.
            foreach (var client in new[] { _admin, _server.Client(_server.Login("bob", "secret2")) })
                client.Session.GetCollection<Report>().Scan().ToArray();
            // Kept to compare with the tag records that remain once bob is deleted.
            int adminRole;
            // The root session resolves the personal roles "user$admin" and "user$bob" by name,
            // and the loop adds one empty tag record per role for the same report.
            using (var session = _server.Box.Store.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                var report = session.GetCollection<Report>().Add(new Report { Name = "Sales" });
                adminRole = session.GetRoleByName("user$admin").Value.Id;
                foreach (var role in new[] { adminRole, session.GetRoleByName("user$bob").Value.Id })
                    session.GetCollection<DocumentTag>().Add(new DocumentTag { DocumentId = report, Tags = new DocumentId[0], UserRoleId = role });
                session.ApplyChanges();
            }
            // The administrator removes bob; the scan afterwards finds only the record of the
            // admin's own role.
            var users = _admin.Session.GetCollection<User>();
            users.Remove(users.Scan().Single(u => u.Value.Name == "bob").Id);
            using (var session = _server.Box.Store.OpenSession(Users.LocalAdmin))
                Assert.Equal(new[] { adminRole }, session.GetCollection<DocumentTag>().Scan().Select(t => t.Value.UserRoleId).ToArray());
        }

        /// <summary>A store error over REST carries its message's parameters: a duplicate name names the collection.</summary>
        [Fact]
        public void DuplicateNameErrorNamesTheCollection()
        {
            // This raw client hands each error's JSON to the callback before throwing. It reuses
            // the admin's address and token.
            JObject error = null;
            var api = new global::TeslaDb.Client.RestClient(e => error = e, _admin.RestClient.BaseAddress, _admin.RestClient.AuthToken);
            api.Post("reports", new { Name = "Sales" });
            // The second post of the same name fails with a WebException. The callback has kept
            // the JSON, whose Error is a format string and whose ErrorParameters fill it to name
            // "reports".
            Assert.Throws<WebException>(() => api.Post("reports", new { Name = "Sales" }));
            Assert.Equal("A document with this name already exists in \"reports\".", string.Format(error.Value<string>("Error"), error["ErrorParameters"].ToObject<object[]>()));
        }

        /// <summary>
        /// Copies the rest of a downloaded stream into an array, so its bytes can be compared or
        /// decoded.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
