/*
 * Drives the admin site's document pages through AdminPage. It uploads files, sends postbacks and
 * runs control callbacks, then checks the results by reading the controller's document store
 * directly in a local-admin session. The report, style, theme and schedule-report steps run inside
 * a ServicesHost.Licensed scope, while the category test and the template editor steps run without
 * one. The schedule test also inserts, reads back and deletes a policy through the controller's
 * service calls. SelectBox and Press tick list rows and press list buttons the way a browser form
 * would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.ReportServices;
using QuaveRen.Tests.Site;
using QuaveRen.Tests.Storage;
using QuaveRen.Tests.Validation;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Remoting.Controller;
using TeslaDb.Common;
using Xunit;
using Contract = QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Tests.Screens
{
    /// <summary>
    /// The document screens of the admin site (reports, styles, themes, categories), through the
    /// uploads, postbacks and commands their pages and scripts send, against the test controller's
    /// store (licensed for the uploads: the store refuses them without a licence).
    /// </summary>
    [Collection("Controller")]
    public class DocumentScreensTests
    {
        /// <summary>
        /// A minimal report definition whose body has no items. The master report reuses it with a
        /// Subreport element that points at "Detail" by name.
        /// </summary>
        private const string Detail = "<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition\"><Body><ReportItems /><Height>1in</Height></Body><Width>6.5in</Width></Report>";

        private readonly ControllerFixture _controller;

        public DocumentScreensTests(ControllerFixture controller)
        {
            _controller = controller;
            // The site host is started against the shared controller fixture when each test
            // instance is constructed.
            SiteHost.Start(controller);
        }

        private T Stored<T>(Func<IDocumentSession, T> read)
        {
            // Each read opens its own session and disposes it afterwards, so every assertion sees
            // the store as it is at that moment.
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
                return read(session);
        }

        private IDocumentEnvelope<T> Named<T>(string name) where T : Document =>
            Stored(s => s.GetCollection<T>().Scan().FirstOrDefault(x => x.Value.Name == name));

        private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>The full name of the select box of the list row that shows the name.</summary>
        private static string SelectBox(AdminPage page, string name)
        {
            var html = page.Html;
            var at = html.IndexOf(">" + name + "</span>", StringComparison.Ordinal);
            // The test is at > 0, not >= 0, so a match at the very start of the page also counts
            // as a missing row.
            Assert.True(at > 0, "No row " + name);
            // Takes the last select box that appears before the row's name. With rows A then B,
            // the text up to B's name holds both boxes, and Last picks B's.
            return Regex.Matches(html.Substring(0, at), "name=\"([^\"]*\\$_select)\"").Cast<Match>().Last().Groups[1].Value;
        }

        private static SiteClient.Response Press(AdminPage page, string button, params string[] selected)
        {
            // Each named row's box gets "on", as a browser posts a ticked checkbox. ToDictionary
            // throws if the same name is given twice.
            var fields = selected.ToDictionary(x => SelectBox(page, x), x => "on");
            fields[page.Page.Name(button)] = "x";
            return page.Submit(fields);
        }

        [Fact]
        public void ReportsAreUploadedRenamedDownloadedGivenPermissionsAndCategoriesAndDeleted()
        {
            using (ServicesHost.Licensed(_controller))
            {
                var page = AdminPage.Open("/admin/reports.aspx");
                // A file the validation refuses is not stored and its errors are shown.
                page.Upload("Broken.rdlx", Utf8("<Report xmlns=\"http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition\"><Body>"));
                Assert.Contains("Unexpected end of file", page.Page.Body);
                // The refused upload leaves no Broken document in the store.
                Assert.Null(Named<Report>("Broken"));

                page.Upload("Sales.rdlx", Utf8(Files.Report));
                page.Upload("Detail.rdlx", Utf8(Detail));
                page.Upload("Master.rdlx", Utf8(Detail.Replace("<ReportItems />", "<ReportItems><Subreport Name=\"Sub1\"><ReportName>Detail</ReportName><Height>1in</Height><Width>2in</Width></Subreport></ReportItems>")));
                Assert.Contains(">Master</span>", page.Page.Body);
                var detail = Named<Report>("Detail");
                // The master's subreport, named Detail in its definition, is stored as Detail's
                // document id.
                Assert.Equal(new[] { detail.Id }, Named<Report>("Master").Value.SubreportIds);

                // Code-based reports: the assembly's report classes are offered, the chosen ones stored.
                page.Upload("Shop.dll", ValidationJobs.EmitReports(_controller.Directory));
                var codeDialog = page.Instance("UploadCodeBasedReportsDialog");
                // Both sides replace '$' with '_', so the dialog's script instance matches whether
                // the page writes its id with '$' or '_'.
                Assert.Contains(codeDialog.Replace('$', '_') + ".show(", page.Page.Body.Replace('$', '_'));
                // Choosing no classes fails, while choosing one stores it as a code-based report
                // with that class name.
                Assert.False((bool)page.Callback(codeDialog, "UploadSelectedReports", new { reportsClassNames = new string[0] })["success"]);
                Assert.True((bool)page.Callback(codeDialog, "UploadSelectedReports", new { reportsClassNames = new[] { "Shop.Sales" } })["success"]);
                Assert.True(Stored(s => s.GetCollection<Report>().Scan().Any(x => x.Value.ClassName == "Shop.Sales" && x.Value.Type == ReportType.CodeBased)));

                // Reloading replaces the upload response with a fresh list before the rename
                // postbacks are sent.
                page.Reload();
                page.PostBack(">Detail</span>", "Rename");
                page.PostBack(null, "Update", new Dictionary<string, string> { { "_nameEditor", "Detail 2026" } });
                Assert.Contains(">Detail 2026</span>", page.Page.Body);
                Assert.Equal("Detail 2026", Stored(s => s.Get<Report>(detail.Id)).Value.Name);
                // The regex drops the leading ".." of the relative download link, so the path can
                // be fetched from the site root.
                Assert.Contains("<Body>", page.Download(Regex.Match(page.Html, "href=\"\\.\\.(/admin-download\\?collection=reports&id=" + detail.Id + "[^\"]*)\"").Groups[1].Value));

                // The permissions dialog of a document.
                var master = Named<Report>("Master");
                // Argument 1 of the dialog's initialize call is the permissions editor instance
                // that answers the show and update commands.
                var editor = page.Part("ChangePermissionsDialog", 1);
                var rows = JArray.Parse((string)page.Callback(editor, "show", new { collectionKey = (string)master.Id })["state"]);
                // The show state is a JSON array of rows whose first cell holds a role and whose
                // second cell holds its permission. Only the Everyone row is changed, to
                // ReadModify.
                rows.Single(x => (string)x[0]["Value"] == "Everyone")[1]["Value"] = "ReadModify";
                Assert.True(page.Callback(editor, "update", new { collectionKey = (string)master.Id, state = rows }).Succeeded);
                // ReadModify is stored as an ACL entry carrying both the Read and the Write flags.
                Assert.Contains(Stored(s => s.RetrieveAcl("reports", master.Id).ToArray()), x => x.Role == "Everyone" && x.Operations.HasFlag(Operations.Read | Operations.Write));

                // Categories: one made with the tag tree of the categories page is given to the report.
                var categories = AdminPage.Open("/admin/categories.aspx");
                // An empty parentId adds the tag at the top level. The categories page runs in its
                // own signed-in client.
                Assert.True(categories.Callback(categories.Instance("TagTree"), "AddTag", new { parentId = "", name = "Finance" }).Succeeded);
                var finance = Named<Tag>("Finance");
                var assign = page.Instance("AssignCategoriesDialog");
                // An empty initial list plus a result list holding Finance assigns just that one
                // category.
                Assert.True(page.Callback(assign, "Assign", new { reportIds = (string)master.Id, initCategoryIds = new string[0], resultCategoryIds = new[] { (string)finance.Id } }).Succeeded);
                Assert.Equal(new[] { finance.Id }, Stored(s => s.Get<Report>(master.Id)).Value.Tags);

                // A subreport alone is not deleted: the list shows the reports that use it.
                page.Reload();
                Press(page, "_deleteButton", "Detail 2026");
                // With only the subreport ticked, the page offers no Delete$ confirmation for it.
                // The dialog instead lists Master as the report that uses it.
                Assert.DoesNotContain("Delete$" + detail.Id, page.Html);
                var masters = page.Part("SubreportDeleteConfirmationDialog", 1);
                Assert.Contains(">Master<", (string)page.Callback(masters, "show", new { collectionKey = (string)detail.Id })["data"]);

                // With its master it is, after the confirmation.
                page.Reload();
                Press(page, "_deleteButton", "Detail 2026", "Master");
                // The confirmation's argument is taken from the first 'Delete$…' postback on the
                // page, and posting it deletes both reports.
                page.PostBack(null, "Delete$" + Regex.Match(page.Html, "'Delete\\$([^']*)'").Groups[1].Value);
                Assert.DoesNotContain(">Master</span>", page.Page.Body);
                Assert.Null(Named<Report>("Master"));
                Assert.Null(Named<Report>("Detail 2026"));
            }
        }
    
        [Fact]
        public void StylesAndThemesAreUploadedRenamedDownloadedAndDeletedAndADefaultThemeIsSet()
        {
            using (ServicesHost.Licensed(_controller))
            {
                var styles = AdminPage.Open("/admin/styles.aspx");
                // Swapping Bold for Fat in the style file makes schema validation refuse it with
                // an enumeration error.
                styles.Upload("Bold.rdlx-styles", Utf8(Files.Style.Replace("Bold", "Fat")));
                Assert.Contains("The Enumeration constraint failed", styles.Page.Body);
                styles.Upload("Corporate.rdlx-styles", Utf8(Files.Style));
                var style = Named<ReportStyle>("Corporate");
                styles.PostBack(">Corporate</span>", "Rename");
                styles.PostBack(null, "Update", new Dictionary<string, string> { { "_nameEditor", "House style" } });
                Assert.Contains(">House style</span>", styles.Page.Body);
                Assert.Contains("StyleId=\"Heading\"", styles.Download("/docs/reportstyles/" + style.Id + "/download?save=true"));
                styles.PostBack(">House style</span>", "Delete$" + style.Id);
                Assert.Null(Stored(s => s.Get<ReportStyle>(style.Id)));

                var themes = AdminPage.Open("/admin/themes.aspx");
                themes.Upload("Blue.rdlx-theme", Utf8(Files.Theme));
                themes.Upload("Blue.rdlx-theme", Utf8(Files.Theme));
                // Apostrophes are turned into &#39; before the check, so the message matches
                // whether or not the page encoded them.
                Assert.Contains("The theme with name &#39;Blue&#39; already exists", themes.Page.Body.Replace("'", "&#39;"));
                themes.Upload("Green.rdlx-theme", Utf8(Files.Theme.Replace("#4F81BD", "#00AA00")));
                var blue = Named<Theme>("Blue");
                var green = Named<Theme>("Green");
                // Blue, the first theme uploaded, carries the default flag.
                Assert.True(blue.Value.IsDefault);
                Assert.Contains("#00AA00", themes.Download("/docs/themes/" + green.Id + "/download?save=true"));

                themes.PostBack(">Green</span>", "SetAsDefault$" + green.Id);
                Assert.True(Stored(s => s.Get<Theme>(green.Id)).Value.IsDefault);
                // SetAsDefault moves the flag, leaving only Green as default.
                Assert.False(Stored(s => s.Get<Theme>(blue.Id)).Value.IsDefault);

                // A theme that reports use asks first, listing them.
                using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
                {
                    // The report that uses Blue is written straight to the store through its
                    // ThemeId.
                    var id = session.GetCollection<Report>().Add(new Report { Name = "Themed", ThemeId = blue.Id });
                    session.ApplyChanges();
                }
                themes.Reload();
                var related = themes.Part("ThemeRelatedItemsDialog", 1);
                Assert.Contains(">Themed<", (string)themes.Callback(related, "show", new { collectionKey = (string)blue.Id })["data"]);
                themes.PostBack(">Blue</span>", "Delete$" + blue.Id);
                // The dialog lists the report that uses the theme, yet the delete postback still
                // removes Blue.
                Assert.Null(Stored(s => s.Get<Theme>(blue.Id)));
            }
        }

        [Fact]
        public void CategoriesAreAddedRenamedMovedAndDeletedInTheTagTree()
        {
            var page = AdminPage.Open("/admin/categories.aspx");
            var tree = page.Instance("TagTree");
            // An empty name is refused.
            Assert.False(page.Callback(tree, "AddTag", new { parentId = "", name = "" }).Succeeded);
            Assert.True(page.Callback(tree, "AddTag", new { parentId = "", name = "Regions" }).Succeeded);
            var regions = Named<Tag>("Regions");
            Assert.True(page.Callback(tree, "AddTag", new { parentId = (string)regions.Id, name = "North" }).Succeeded);
            var north = Named<Tag>("North");
            // Adding North under Regions records North's id in Regions' ChildTags.
            Assert.Equal(new[] { north.Id }, Stored(s => s.Get<Tag>(regions.Id)).Value.ChildTags);
            Assert.Contains("\"Name\":\"North\"", page.Download("/docs/tags"));

            // Renamed and moved to the top level.
            Assert.True(page.Callback(tree, "UpdateTag", new { tagId = (string)north.Id, newName = "Nord", oldParentId = (string)regions.Id, newParentId = "" }).Succeeded);
            Assert.Equal("Nord", Stored(s => s.Get<Tag>(north.Id)).Value.Name);
            // Moving North to the top level empties Regions' ChildTags. A null list is treated as
            // empty here.
            Assert.Empty(Stored(s => s.Get<Tag>(regions.Id)).Value.ChildTags ?? new DocumentId[0]);
            // Making a tag its own parent is refused.
            Assert.False(page.Callback(tree, "UpdateTag", new { tagId = (string)north.Id, newName = "Nord", oldParentId = "", newParentId = (string)north.Id }).Succeeded);

            Assert.True(page.Callback(tree, "AddTag", new { parentId = (string)regions.Id, name = "South" }).Succeeded);
            // Deleting Regions also removes its child South. Nord survives because it was moved
            // out first.
            Assert.True(page.Callback(tree, "DeleteTag", new { tagId = (string)regions.Id, parentId = "" }).Succeeded);
            Assert.Null(Named<Tag>("Regions"));
            Assert.Null(Named<Tag>("South"));
            Assert.NotNull(Named<Tag>("Nord"));
        }

        private static Contract.Policy Policy(Guid id)
        {
            Contract.Policy policy = null;
            // The controller call runs on a TestThreads thread, and the policy is carried out
            // through the captured local.
            TestThreads.Run(() => policy = ((Contract.PolicyInstanceQueryResult)ControllerFixture.Call(x => x.SelectPolicies(Users.LocalAdmin.Name, new Contract.PolicyInstanceQuery { Id = id }))).Instance);
            return policy;
        }

        /// <summary>Saves the editor's name and template data (JSON) and returns to the list.</summary>
        private static void SaveTemplate(AdminPage editor, string name, Func<string, string> edit, int status = 302)
        {
            // The template JSON is read from the textarea whose attributes end in _data, and
            // passed through the edit before posting.
            var data = Regex.Match(editor.Html, "<textarea[^>]*_data\"[^>]*>\\s*([\\s\\S]*?)</textarea>").Groups[1].Value;
            // The default 302 is the redirect back to the list after a save; 200 means the editor
            // page came back, as it does when a save is refused.
            editor.Submit(new Dictionary<string, string> { { "_name", name }, { "_data", edit(data) }, { "_save", "Save" } }, status);
        }

        [Fact]
        public void ScheduleTemplatesAreCreatedEditedAndDeletedAndTheirSchedulesFollowThem()
        {
            var editor = AdminPage.Open("/admin/templateeditor.aspx");
            SaveTemplate(editor, ".hidden", x => x, 200);
            Assert.Contains("The name must not start with a dot", editor.Page.Body);
            // JSON cut off after "RecurrenceSet" is refused, and nothing named Nightly is stored.
            SaveTemplate(editor, "Nightly", x => "{ \"RecurrenceSet\": ", 200);
            Assert.Null(Named<SharedPolicyTemplate>("Nightly"));
            // A freshly opened editor is used, so the unchanged data posted next is that of a
            // newly loaded page.
            editor = AdminPage.Open("/admin/templateeditor.aspx");
            SaveTemplate(editor, "Nightly", x => x);
            var template = Named<SharedPolicyTemplate>("Nightly");

            // A schedule of a report made from the template.
            DocumentId report;
            using (ServicesHost.Licensed(_controller))
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
            {
                report = session.GetCollection<Report>().Add(new Report { Name = "Night shift" });
                session.ApplyChanges();
            }
            // The schedule points at the report and the template. It is enabled, starts a year
            // from now and has empty recurrence lists. Its job runs one connection-test task
            // against an in-memory SQLite database.
            var schedule = new Contract.Policy
            {
                Name = "nightly-sales", TargetId = (string)report, SharedPolicyTemplateId = (string)template.Id,
                CreatedBy = Users.LocalAdmin.Name, ModifiedBy = Users.LocalAdmin.Name, CreationDate = DateTime.Now, ModifiedDate = DateTime.Now,
                PolicyType = PolicyType.ScheduledPolicy,
                Schedule = new Contract.Schedule
                {
                    Enabled = true,
                    RecurrenceSet = new Contract.RecurrenceSet { StartDate = DateTime.Now.AddYears(1), RecurrenceDates = new DateTime[0], ExceptionDates = new DateTime[0], RecurrenceRules = new Contract.RecurrenceRule[0], ExceptionRules = new Contract.RecurrenceRule[0] }
                },
                JournalEntry = new JournalEntryTemplate
                {
                    AccessionCode = "TS", Priority = QuaveRen.Server.Journal.JournalEntryPriority.Normal,
                    Job = new Contract.Job { Tasks = new[] { new Contract.Task(Guid.Empty, "TS", new TestConnectionTask { DataProvider = "SQLITE", ConnectionString = "Data Source=:memory:" }.GetProperties(), string.Empty) } }
                }
            };
            var id = Guid.Empty;
            TestThreads.Run(() => id = ControllerFixture.Call(x => x.InsertPolicy(Users.LocalAdmin.Name, schedule)));

            // The list shows the schedule and offers no deletion while it exists.
            var list = AdminPage.Open("/admin/templates.aspx");
            Assert.Contains(">Nightly</span>", list.Page.Body);
            // While the schedule exists, no Delete$ postback is offered for the template. The
            // resource dialog lists the report name followed later by a 1.
            Assert.DoesNotContain("Delete$" + template.Id, list.Html);
            var schedules = list.Part("ResourceListDialog", 1);
            Assert.Matches(">Night shift<[\\s\\S]*>1<", (string)list.Callback(schedules, "show", new { collectionKey = (string)template.Id })["data"]);

            // Edited: the schedule follows the template's new start and recurrence.
            editor = AdminPage.Open("/admin/templateeditor.aspx?Id=" + template.Id);
            // The edit raises the recurrence interval from 1 to 2 and replaces the start date. The
            // stored policy then takes both values.
            SaveTemplate(editor, "Every night", x => Regex.Replace(x.Replace("\"Interval\": 1", "\"Interval\": 2"), "\"StartDate\": \"[^\"]*\"", "\"StartDate\": \"2031-01-01T03:00:00\""));
            Assert.Equal("Every night", Stored(s => s.Get<SharedPolicyTemplate>(template.Id)).Value.Name);
            var followed = Policy(id);
            Assert.Equal(new DateTime(2031, 1, 1, 3, 0, 0), followed.Schedule.RecurrenceSet.StartDate);
            Assert.Equal(2, followed.Schedule.RecurrenceSet.RecurrenceRules.Single().Interval);

            TestThreads.Run(() => ControllerFixture.Call(x => x.DeletePolicy(Users.LocalAdmin.Name, id)));
            list.Reload();
            // Once the schedule is deleted, the template's Delete postback is offered again and
            // removes it.
            list.PostBack(">Every night</span>", "Delete$" + template.Id);
            Assert.Null(Stored(s => s.Get<SharedPolicyTemplate>(template.Id)));
        }
}
}
