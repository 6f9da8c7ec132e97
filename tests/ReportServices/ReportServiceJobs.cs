/*
 * Exercises the report service's WCF and JSON endpoints against the controller: reports are
 * uploaded, selected, downloaded and deleted, themes are managed, and security tokens are read
 * through the script endpoint. Each test gets a fresh admin login from Token and does its storage
 * work inside a licensed scope. AddTag and the theme test use the document engine directly, to set
 * up or check state that the service exposes no call for.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.Storage;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Storage;
using TeslaDb.Common;
using Xunit;

namespace QuaveRen.Tests.ReportServices
{
    /// <summary>
    /// The report service's jobs (ReportService.svc), called over WCF as the report list's proxy
    /// calls it, against the test controller and its store.
    /// </summary>
    [Collection("Controller")]
    public class ReportServiceJobs
    {
        private readonly ControllerFixture _controller;
        private readonly ServicesHost _services;

        public ReportServiceJobs(ControllerFixture controller)
        {
            _controller = controller;
            // xUnit constructs the class once per test, so each test starts its own services host.
            _services = ServicesHost.Start(controller);
        }

        /// <summary>
        /// Logs in as the administrator again on every call, so the tests never share a token.
        /// </summary>
        private string Token() => _services.Reports().Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);

        [Fact]
        public void ReportsAreUploadedSelectedByCategoryAndOrderDownloadedAndDeleted()
        {
            var reports = _services.Reports();
            var token = Token();
            using (ServicesHost.Licensed(_controller))
            {
                var first = (ReportDescription)reports.Upload(token, new ReportDescription { Name = "RS b-report", Description = "second by name" }, Files.Report).ItemDescriptions.Single();
                var second = (ReportDescription)reports.Upload(token, new ReportDescription { Name = "RS a-report" }, Files.Report).ItemDescriptions.Single();
                // The shared tag is the category that FilterBy selects. The "RS" prefix keeps
                // these items apart from other tests' items in the shared store.
                AddTag("RS category", first.Id, second.Id);

                var selected = reports.SelectReports(token, new Query { FilterBy = "RS category", OrderBy = "Name" });
                // Ordered by name, the a-report comes first even though it was uploaded second.
                // "Name desc" reverses that order.
                Assert.Equal(new[] { "RS a-report", "RS b-report" }, selected.Select(x => x.Name));
                Assert.Equal(new[] { "RS b-report", "RS a-report" }, reports.Select(token, new Query { FilterBy = "RS category", OrderBy = "Name desc" }).Select(x => x.Name));
                Assert.Equal("second by name", selected.Last().Description);

                Assert.Contains("6.5in", reports.Download(token, first.Id).Data);
                Assert.Null(reports.Delete(token, first.Id).Error);
                Assert.DoesNotContain(reports.Select(token, null), x => x.Id == first.Id);
                // After deletion the report is gone from the list, and a download returns an error
                // instead of throwing.
                Assert.NotNull(reports.Download(token, first.Id).Error);
            }
        }

        [Fact]
        public void ThemesAreUploadedDescribedMadeDefaultAndDeleted()
        {
            var reports = _services.Reports();
            var token = Token();
            using (ServicesHost.Licensed(_controller))
            {
                var blue = reports.UploadResource(token, new ThemeDescription { Name = "RS blue" }, Files.Theme, new UploadOptions());
                Assert.Null(blue.Error);
                // Here the name comes from UploadOptions rather than from the description, and the
                // theme is listed under that name.
                var green = reports.UploadResource(token, new ThemeDescription(), Files.Theme, new UploadOptions { Name = "RS green" }).ItemDescriptions.Single();

                var themes = reports.SelectDescriptions(token, DescriptionType.Theme, new Query { OrderBy = "Name" });
                Assert.Contains(themes, x => x.Name == "RS green" && x is ThemeDescription);
                Assert.Contains("Accent1", reports.DownloadResource(token, DescriptionType.Theme, green.Id).Data);

                Assert.Null(reports.SetDefaultTheme(token, green.Id).Error);
                // Checks through the engine, as the local admin, that the chosen theme is the
                // default and the other theme is not.
                using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
                {
                    Assert.Equal((DocumentId)green.Id, session.GetDefaultTheme());
                    Assert.True(session.Get<Theme>(green.Id).Value.IsDefault);
                    Assert.False(session.Get<Theme>(blue.ItemDescriptions.Single().Id).Value.IsDefault);
                }
                // An unknown theme id yields an error result rather than an exception.
                Assert.NotNull(reports.SetDefaultTheme(token, "no-such-theme").Error);

                Assert.Null(reports.DeleteResource(token, DescriptionType.Theme, blue.ItemDescriptions.Single().Id).Error);
                Assert.DoesNotContain(reports.SelectDescriptions(token, DescriptionType.Theme, null), x => x.Name == "RS blue");
            }
        }

        [Fact]
        public void TheScriptEndpointReadsARealToken_AndAWrongOneLeavesTheSiteRunning()
        {
            // Quoted because the JSON endpoint reads the token as a JSON string. The "=" assertion
            // guarantees that the token carries a character that must survive the query string.
            var token = "\"" + Token() + "\"";
            Assert.Contains("=", token);
            Assert.Equal("{\"d\":true}", Json("IsLoggedIn", "securityToken", token));
            // The filter contains "=" and "&", which would split the query string if they were
            // passed raw. The endpoint must still answer with a list.
            Assert.StartsWith("{\"d\":[", Json("SelectReports", "securityToken", token, "query", "{\"FilterBy\":\"RS a=b&c\"}"));
            Assert.StartsWith("{\"d\":[", Json("SelectDescriptions", "securityToken", token, "descriptionType", "2"));

            // Swaps the first character inside the quotes for "x", keeping the token's length and
            // quoting.
            var wrong = "\"x" + token.Substring(2);
            Assert.Equal("{\"d\":false}", Json("IsLoggedIn", "securityToken", wrong));
            Assert.Contains("Fault", Json("SelectReports", "securityToken", wrong));
            // A genuine token still works afterwards, so the faulting call did not stop the
            // service.
            Assert.True(_services.Reports().IsLoggedIn(Token()));
        }

        /// <summary>
        /// Prefixes the JSON endpoint path and passes the name/value pairs through unchanged.
        /// </summary>
        private string Json(string operation, params string[] namesAndValues) => _services.GetJson("ReportService.svc/json/" + operation, namesAndValues);

        /// <summary>Gives the documents a category (a tag with that name) and returns the tag's id.</summary>
        private string AddTag(string name, params string[] reportIds)
        {
            // Changes made in the session take effect only at ApplyChanges below.
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
            {
                var tag = session.GetCollection<Tag>().Add(new Tag { Name = name });
                foreach (var id in reportIds)
                {
                    var report = session.Get<Report>(id);
                    // Replaces any tags the report already had with this single tag.
                    report.Value.Tags = new[] { tag };
                    session.GetCollection<Report>().Update(report.Id, report.Value);
                }
                session.ApplyChanges();
                // The explicit conversion of the tag to string gives its id.
                return (string)tag;
            }
        }
    }
}
