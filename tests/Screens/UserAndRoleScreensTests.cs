/*
 * Exercises the users and roles screens by sending the callbacks and postbacks their scripts and
 * grid links send, then reads the controller's document store to confirm what was saved.
 * StoredUser opens a LocalAdmin session to find a user by name. Check edits a collection editor's
 * JSON state to tick a membership box before that state is posted back. Users and roles created
 * here stay in the shared controller, and each step builds on the one before it, so the steps
 * within a test depend on their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Site;
using TeslaDb.Common;
using Xunit;

namespace QuaveRen.Tests.Screens
{
    /// <summary>
    /// The users and roles screens of the admin site, through the commands and postbacks their
    /// scripts and links send, against the test controller's store.
    /// </summary>
    [Collection("Controller")]
    public class UserAndRoleScreensTests
    {
        private readonly ControllerFixture _controller;

        public UserAndRoleScreensTests(ControllerFixture controller)
        {
            _controller = controller;
            // Runs before every test, as xUnit builds a new instance per test.
            SiteHost.Start(controller);
        }

        private User StoredUser(string name)
        {
            // Scans the users of a fresh session and returns the first with exactly this name, or
            // null when there is none, which is how a deletion is checked.
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
                return session.GetCollection<User>().AsEnumerable().FirstOrDefault(x => x.Name == name);
        }

        /// <summary>Sets the named column of the row whose first field is the key, in the editor's state.</summary>
        private static string Check(JToken state, string key, string column, bool value)
        {
            // The state is a JSON string of rows. Each row is an array of Name/Value cells, and
            // the Value of its first cell is the row key. Single throws unless the key and the
            // column each match exactly once. For example, a role's row with the column "Is User
            // In Role" gets true and is returned as compact JSON.
            var rows = JArray.Parse((string)state);
            var row = rows.Single(x => (string)x[0]["Value"] == key);
            row.Single(x => (string)x["Name"] == column)["Value"] = value;
            return rows.ToString(Formatting.None);
        }

        [Fact]
        public void UsersAreCreatedEditedGivenRolesNewPasswordsAndDeleted()
        {
            var page = AdminPage.Open("/admin/users.aspx");
            var wizard = page.Instance("CreateUserWizard");

            // An invalid e-mail is refused with its message, and a mismatched confirmation is
            // refused. Two valid users follow.
            var refused = page.Callback(wizard, "Create", new { name = "carol", password = "pw", confirmPassword = "pw", email = "carol-at-example", description = "" });
            Assert.False(refused.Succeeded);
            Assert.Equal("The e-mail address is not valid.", refused.Error);
            Assert.False(page.Callback(wizard, "Create", new { name = "carol", password = "pw", confirmPassword = "other", email = "carol@example.test", description = "" }).Succeeded);
            Assert.True(page.Callback(wizard, "Create", new { name = "carol", password = "pw", confirmPassword = "pw", email = "carol@example.test", description = "Sales" }).Succeeded);
            Assert.True(page.Callback(wizard, "Create", new { name = "dave", password = "pw", confirmPassword = "pw", email = "dave@example.test", description = "" }).Succeeded);

            page.Reload();
            Assert.Contains(">carol</span>", page.Page.Body);
            Assert.Contains(">dave</span>", page.Page.Body);

            // Edit, then Update with the row's editors.
            page.PostBack(">carol</span>", "Edit");
            // Update posts the row's editor fields. The new e-mail must show both in the grid and
            // in the store.
            page.PostBack(">carol</span>", "Update", new Dictionary<string, string> { { "_activityCheckbox", "on" }, { "_emailEditor", "carol@sales.test" }, { "_descriptionEditor", "Sales lead" } });
            Assert.Contains(">carol@sales.test</span>", page.Page.Body);
            Assert.Equal("carol@sales.test", StoredUser("carol").Email);
            // An Update whose description the row's validator refuses saves nothing, also when no client validation ran.
            page.PostBack(">carol</span>", "Edit");
            // The description validator refuses "Sales > lead", so the stored e-mail keeps its
            // earlier value even though this post sends another.
            page.PostBack(">carol</span>", "Update", new Dictionary<string, string> { { "_activityCheckbox", "on" }, { "_emailEditor", "carol@team.test" }, { "_descriptionEditor", "Sales > lead" } });
            Assert.Equal("carol@sales.test", StoredUser("carol").Email);

            // The roles dialog: its editor lists the roles with a box for the user's membership.
            var editor = page.Instance("CollectionEditor");
            // show returns the editor's HTML in data and its row state in state. update posts that
            // state back with the administrator row ticked.
            var roles = page.Callback(editor, "show", new { collectionKey = "carol" });
            Assert.Contains(">Everyone<", (string)roles["data"]);
            Assert.True(page.Callback(editor, "update", new { collectionKey = "carol", state = JArray.Parse(Check(roles["state"], Role.AdministratorRole, "Is User In Role", true)) }).Succeeded);
            Assert.Contains(Role.AdministratorRole, StoredUser("carol").Roles);

            // A new password through the dialog of the list.
            var panel = page.Instance("ResetPasswordPanel");
            // An unknown name yields isSuccess false with its message. A known one succeeds, and
            // the new password must then get a token from the controller.
            var unknown = page.Callback(panel, "Change", new { username = "nobody", newPwd = "x" });
            Assert.Equal(false, (bool)unknown["isSuccess"]);
            Assert.Equal("User not found", (string)unknown["message"]);
            Assert.Equal(true, (bool)page.Callback(panel, "Change", new { username = "carol", newPwd = "carol-pw" })["isSuccess"]);
            string token = null;
            TestThreads.Run(() => token = ControllerFixture.Call(x => x.CreateToken("carol", "carol-pw", string.Empty)));
            Assert.NotNull(token);

            // Delete posts Delete$ followed by the user name. The row leaves the grid and the user
            // leaves the store.
            page.PostBack(">dave</span>", "Delete$dave");
            Assert.DoesNotContain(">dave</span>", page.Page.Body);
            Assert.Null(StoredUser("dave"));
        }
    
        [Fact]
        public void RolesAreCreatedGivenRightsAndMembersAndDeletedAfterTheirDocumentsAreShown()
        {
            var page = AdminPage.Open("/admin/roles.aspx");
            var create = page.Instance("CreateRoleDialog");
            // An empty name gets the required message, and a name containing $ is refused.
            Assert.Equal("The role name is required.", page.Callback(create, "Create", new { name = "", allowUpload = false, allowSchedule = false, allowAssignSystemTags = false }).Error);
            Assert.False(page.Callback(create, "Create", new { name = "Sales$", allowUpload = false, allowSchedule = false, allowAssignSystemTags = false }).Succeeded);
            Assert.True(page.Callback(create, "Create", new { name = "Auditors", allowUpload = true, allowSchedule = false, allowAssignSystemTags = false }).Succeeded);

            // Rights: the row's boxes, edited and updated.
            page.Reload();
            // Counts the checked boxes from the role's name up to its system tags box: 1 after the
            // create with upload only, 2 after the update adds schedule.
            Func<int> rights = () => Regex.Matches(Regex.Match(page.Page.Body, ">Auditors</span>[\\s\\S]*?_assignSystemTagsPermissions").Value, "checked=\"checked\"").Count;
            Assert.Equal(1, rights());
            page.PostBack(">Auditors</span>", "Edit");
            // The form field names are looked up after the role's row text, so the update posts
            // that row's boxes.
            page.PostBack(">Auditors</span>", "Update", new Dictionary<string, string>
            {
                { page.FieldAfter(">Auditors</span>", "_uploadPermissions"), "on" },
                { page.FieldAfter(">Auditors</span>", "_schedulePermissions"), "on" }
            });
            Assert.Equal(2, rights());

            // A new role has no related items: no members, no documents.
            var related = page.Instance("RoleRelatedItemsDialog");
            Assert.Equal(false, (bool)page.Callback(related, "RoleHasUsers", new { role = "Auditors" })["hasUsers"]);

            // Members: everybody is in Everyone (shown, not applied); a user is added to the new role.
            var members = page.Instance("RoleUsersDialog");
            // applyVisible is false for Everyone, whose members are shown but not applied, and
            // true for the new role.
            Assert.Equal(false, (bool)page.Callback(members, "Show", new { role = "Everyone" })["applyVisible"]);
            Assert.Equal(true, (bool)page.Callback(members, "Show", new { role = "Auditors" })["applyVisible"]);
            // Part with index 1 of the members dialog is the collection editor whose state Check
            // changes.
            var editor = page.Part("RoleUsersDialog", 1);
            var state = page.Callback(editor, "show", new { collectionKey = "Auditors" })["state"];
            Assert.True(page.Callback(editor, "update", new { collectionKey = "Auditors", state = JArray.Parse(Check(state, SiteHost.User, "Is User In Role", true)) }).Succeeded);
            Assert.Contains("Auditors", StoredUser(SiteHost.User).Roles);

            // A role that users and documents name is deleted after they are shown.
            using (QuaveRen.Tests.ReportServices.ServicesHost.Licensed(_controller))
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
            {
                // The report is added and saved before its ACL is replaced, and the ACL is saved
                // in turn, giving the role read access.
                var report = session.GetCollection<Report>().Add(new Report { Name = "Audit trail" });
                session.ApplyChanges();
                session.ReplaceAcl("reports", report, new[] { new AccessControlEntry("Auditors", Operations.Read) });
                session.ApplyChanges();
            }
            page.Reload();
            Assert.Equal(true, (bool)page.Callback(related, "RoleHasUsers", new { role = "Auditors" })["hasUsers"]);
            // The related items list names both the report and the member before the delete
            // removes the role.
            var items = (string)page.Callback(page.Part("RoleRelatedItemsDialog", 1), "show", new { collectionKey = "Auditors" })["data"];
            Assert.Contains(">Audit trail<", items);
            Assert.Contains(">" + SiteHost.User + "<", items);
            page.PostBack(">Auditors</span>", "Delete$Auditors");
            Assert.DoesNotContain(">Auditors</span>", page.Page.Body);
        }
}
}
