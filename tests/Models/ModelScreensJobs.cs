/*
 * Drives the admin site's model screens the way a browser would, through page postbacks, form
 * submits, file uploads and client callbacks. Each outcome is checked in the returned HTML or JSON
 * and again in the document store. Every test runs inside a licensed scope and gives its model a
 * unique name, so tests sharing the controller collection do not collide. Stored, Named and
 * Content open a short admin session to read a model. Part, Key and AttributeId pull client ids
 * out of rendered markup with regular expressions, so later callbacks can address the right
 * control, entity or attribute. Keys swaps in a security provider that adds a Department context
 * key until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.ReportServices;
using QuaveRen.Tests.Runner;
using QuaveRen.Tests.Screens;
using QuaveRen.Tests.Site;
using TeslaDb.Common;
using Xunit;

namespace QuaveRen.Tests.Models
{
    /// <summary>
    /// The model screens of the admin site (the model list, the new-model wizard, the model
    /// editor), through the postbacks, uploads and commands their pages and scripts send, against
    /// the test controller (licensed: the store and the work distribution refuse without a
    /// licence) and the test databases.
    /// </summary>
    [Collection("Controller")]
    public class ModelScreensJobs
    {
        /// <summary>
        /// The shared controller of the "Controller" collection; every test class in it uses the
        /// same store and container.
        /// </summary>
        private readonly ControllerFixture _controller;

        public ModelScreensJobs(ControllerFixture controller)
        {
            _controller = controller;
            // xUnit builds this class for every test, so these run each time; CreateTables does
            // its work only on the first call.
            SiteHost.Start(controller);
            ModelData.CreateTables();
        }

        private T Stored<T>(Func<IDocumentSession, T> read)
        {
            // The session is disposed when read returns, so read must produce a finished value (a
            // found envelope, a fully read string), not a lazy query.
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
                return read(session);
        }

        /// <summary>
        /// Scans every model and takes the first with exactly this name; null means no such model,
        /// which tests use to check deletion and refusal.
        /// </summary>
        private IDocumentEnvelope<Model> Named(string name) =>
            Stored(s => s.GetCollection<Model>().Scan().FirstOrDefault(x => x.Value.Name == name));

        /// <summary>
        /// Fetches the model again by Id in the new session and reads its whole content stream as
        /// text.
        /// </summary>
        private string Content(IDocumentEnvelope<Model> model) =>
            Stored(s => new StreamReader(s.GetContent(s.GetCollection<Model>().Get(model.Id))).ReadToEnd());

        /// <summary>
        /// Appends six hex characters of a new GUID, e.g. "mt-list-" followed by six characters, so
        /// repeated runs never reuse a stored name.
        /// </summary>
        private static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);

        private static AdminPage Upload(string name, out SemanticModel model)
        {
            var page = AdminPage.Open("/admin/models.aspx");
            // Uploads a freshly generated model file named after the model, the same way the list
            // page's upload does.
            page.Upload(name + ".datamodel", ModelData.ModelFile(out model));
            return page;
        }

        [Fact]
        public void ModelList_UploadAsksBeforeReplacing_RenameRevertDownloadRelatedReportsCloneDelete()
        {
            using (ServicesHost.Licensed(_controller))
            {
                var name = Unique("mt-list");
                SemanticModel model;
                // The bytes are kept so the same model, with the same id, can be uploaded a second
                // time.
                var file = ModelData.ModelFile(out model);
                var page = AdminPage.Open("/admin/models.aspx");
                page.Upload(name + ".datamodel", file);
                Assert.Contains(">" + name + "</span>", page.Html);
                var stored = Named(name);
                // The store keeps the model's own id from the file, not a new one.
                Assert.Equal(model.Id.ToString(), stored.Value.Id);

                // The model again: the dialog asks first; Replace makes a new version (a model of
                // another id cannot replace it: the store keeps a model's id).
                page.Upload(name + ".datamodel", file);
                // The page renders the confirmation dialog's show call with the name, so the
                // second upload is waiting for confirmation, not stored yet.
                Assert.Contains(".show( '" + name + "'", page.Html);
                page.PostBack(null, "Replace");
                // Confirming with Replace stores version 2 of the same document.
                Assert.Equal(2, Named(name).Version);

                // Rename (the row's editor, then Update), the versions and a revert.
                page.PostBack(">" + name + "<", "Rename");
                // Posts the row editor's new name with the event target found in the Update
                // postback of the page, and expects a 302 redirect.
                page.Submit(new Dictionary<string, string>
                {
                    { page.FieldAfter("value=\"" + name + "\"", "_nameEditor").Replace("_nameEditor", "_nameEditor"), name + " renamed" },
                    { "__EVENTTARGET", Regex.Match(page.Html, "__doPostBack\\('([^']*)','Update'\\)").Groups[1].Value },
                    { "__EVENTARGUMENT", "Update" }
                }, 302);
                page.Reload();
                Assert.Equal(name + " renamed", Named(name + " renamed").Value.Name);
                page.PostBack(">" + name + " renamed<", "History");
                Assert.Contains("Renamed from \"" + name + "\"", page.Html);
                // Versions so far: 1 upload, 2 replace, 3 rename. The revert stores version 4 with
                // version 1's content, which is why the model is found by its old name again.
                page.PostBack(">" + name + " renamed<", "Revert$1");
                var reverted = Named(name);
                Assert.Equal(4, reverted.Version);
                Assert.StartsWith("Reverted to version 1", reverted.Comment);

                // The download route by document id must return the model's XML root.
                Assert.Contains("<SemanticModel", Encoding.UTF8.GetString(page.DownloadBytes("/docs/models/" + reverted.Id + "/download?save=true&zip=true&name=x")));

                // Related reports: the list's dialog shows the report that uses the model.
                Stored(s =>
                {
                    // A report bound to this model id and version is added straight to the store;
                    // ApplyChanges commits it, and the 0 is returned only because Stored needs a
                    // value.
                    s.GetCollection<Report>().Add(new Report { Name = name + " report", ModelId = reverted.Value.Id, ModelVersion = reverted.Version });
                    s.ApplyChanges();
                    return 0;
                });
                page.Reload();
                Assert.Contains("1 report(s)", page.Html);
                // While a report uses the model, the list renders no Delete postback for it.
                Assert.DoesNotContain("Delete$" + reverted.Value.Id, page.Html);
                // The related-reports dialog is asked with the model's id as its collection key
                // and must list the added report.
                var reports = page.Callback(page.Part("ResourceListDialog", 1), "show", new { collectionKey = reverted.Value.Id });
                Assert.True(reports.Succeeded, reports.Error);
                Assert.Contains(name + " report", (string)reports["data"]);

                // Clone stores a copy named with " Copy" under a new id, which the next assertions
                // check.
                page.PostBack(">" + name + "<", "Clone$" + reverted.Value.Id);
                var copy = Named(name + " Copy");
                Assert.NotNull(copy);
                Assert.NotEqual(reverted.Value.Id, copy.Value.Id);
                page.PostBack(">" + name + " Copy<", "Delete$" + copy.Value.Id);
                // After Delete the copy is gone from the store.
                Assert.Null(Named(name + " Copy"));
            }
        }

        /// <summary>Generates a model of the tables with the wizard's commands and follows the request to its end.</summary>
        private static AdminPage.Answer Generate(AdminPage page, string name, string connection, string items)
        {
            // The wizard's Generate call returns a request id; the status is then polled until it
            // no longer asks to be kept alive.
            var wizard = page.Instance("NewModelWizard");
            // findRelations and force are set, and an empty commandTimeout is sent as the form
            // would send it.
            var requestId = (string)page.Callback(wizard, "Generate", new { name, connection, commandTimeout = "", items, findRelations = true, force = true })["requestId"];
            AdminPage.Answer status = null;
            // status is assigned inside the condition, so the answer returned is the last one
            // polled, the one whose keepAlive was false; 120000 is the limit given to Eventually.
            Assert.True(ControllerFixture.Eventually(() => !(bool)(status = page.Callback(wizard, "GetStatus", new { requestId }))["keepAlive"], 120000));
            return status;
        }

        [Fact]
        public void NewModelWizard_ReportsAWrongPasswordListsTheTablesAndReportsAGenerationNoAgentTakes()
        {
            using (ServicesHost.Licensed(_controller))
            {
                var page = AdminPage.Open("/admin/newmodel.aspx");
                var maria = page.Instance("MySqlProvider");
                // A wrong password is refused, and the error carries the server's "Access denied"
                // text.
                var refused = page.Callback(maria, "BuildAndTest", new { server = "127.0.0.1", database = "quaveren", user = "quaveren", pwd = "wrong", rest = "port=33069;" });
                Assert.False(refused.Succeeded);
                Assert.Contains("Access denied", refused.Error);
                // With the right password the answer holds the built connection string, prefixed
                // with the provider.
                var connection = (string)page.Callback(maria, "BuildAndTest", new { server = "127.0.0.1", database = "quaveren", user = "quaveren", pwd = "quaveren", rest = "port=33069;" })["connection"];
                Assert.StartsWith("provider=MYSQL;", connection);
                // Populate lists tables qualified by the MariaDB database name, e.g.
                // quaveren.mt_order.
                Assert.Contains("quaveren.mt_order", (string)page.Callback(page.Instance("NewModelWizard"), "Populate", new { connection })["tables"]);
                // A string that names the user before integrated security is split into the panel's values.
                Assert.True(page.Callback(page.Instance("ConnectionStringDialog"), "Parse", new { connection = "provider=SQLCLIENT;user id=u1;integrated security=SSPI;", commandTimeout = "" }).Succeeded);

                var name = Unique("mt-wizard");
                // No agent is started in this test, so the request ends in the Error state with
                // the failure message, and no model of that name is stored.
                var status = Generate(page, name, connection, "quaveren.mt_customer,quaveren.mt_order");
                Assert.Equal((int)Server.Management.Controls.StatusListenerState.Error, (int)status["state"]);
                Assert.StartsWith("The generation failed. ", (string)status["message"]);
                Assert.Null(Named(name));
            }
        }

        [Fact]
        public void NewModelWizard_GeneratesTheModelThroughAnAgent()
        {
            // An agent process joins the controller for this test, so the generation request is
            // taken and finished.
            using (ServicesHost.Licensed(_controller))
            using (var agent = new AgentProcess(ControllerFixture.ControllerAddress, AgentHostTests.MasterPath, "http://127.0.0.1:" + _controller.RestPort + "/api/"))
            {
                var page = AdminPage.Open("/admin/newmodel.aspx");
                // The PostgreSQL panel takes the port as its own field rather than in the rest of
                // the string.
                var connection = (string)page.Callback(page.Instance("PostgreSqlProvider"), "BuildAndTest", new { server = "127.0.0.1", port = "54329", database = "quaveren", user = "quaveren", pwd = "quaveren" })["connection"];
                var name = Unique("mt-wizard");
                var status = Generate(page, name, connection, "public.mt_customer,public.mt_order");
                // State None is the successful end; on failure the agent's output is shown as the
                // message.
                Assert.True((int)Server.Management.Controls.StatusListenerState.None == (int)status["state"], agent.Output);
                Assert.Contains("mt_customer", Content(Named(name)));
            }
        }

        /// <summary>
        /// The unique id of the argument of the initialize call of the type's client instance (the
        /// model editor's first argument is a text that may hold parentheses).
        /// </summary>
        internal static string Part(AdminPage page, string type, int argument) =>
            Regex.Match(page.Page.Body, "_" + Regex.Escape(page.Instance(type)) + "\\.initialize\\(((?:'[^']*'|[^)'])*)\\)").Groups[1].Value
                .Split(',')[argument].Trim().TrimStart('_');

        /// <summary>The client key of the row of the entity (or role) list that shows the name.</summary>
        internal static string Key(string listHtml, string name) =>
            Regex.Match(listHtml, "selectionKey=\"([^\"]+)\"(?:(?!</tr>)[\\s\\S])*?>" + Regex.Escape(name) + "<").Groups[1].Value;

        /// <summary>
        /// Matches the attributeId of the element whose text, after any empty span elements, is
        /// exactly the name. Without a match Regex returns an empty group value, so the result is
        /// "" rather than null.
        /// </summary>
        internal static string AttributeId(string listHtml, string name) =>
            Regex.Match(listHtml, "attributeId=\"([^\"]+)\"[^>]*>(?:<span[^>]*></span>)*" + Regex.Escape(name) + "<").Groups[1].Value;

        [Fact]
        public void ModelEditor_EditsEntitiesAttributesRelationsFilterThenSavesValidatesDeploysAndRenames()
        {
            // Keys is disposed before the licensed scope, restoring the default provider while the
            // licence still holds.
            using (ServicesHost.Licensed(_controller))
            using (Keys())
            {
                var name = Unique("mt-editor");
                SemanticModel model;
                // Only the uploaded model's Id is needed; the returned page is not used.
                Upload(name, out model);
                var page = AdminPage.Open("/admin/modeleditor.aspx?Id=" + model.Id);
                var editor = page.Instance("ModelEditor");
                // useDraft false loads the stored model, not any draft.
                Assert.True(page.Callback(editor, "Load", new { useDraft = false }).Succeeded);
                // Argument 4 of the editor's initialize call is the entity list's id; 5 is the
                // attribute list and 6 the role list.
                var entities = Part(page, "ModelEditor", 4);
                // A function, so each call fetches the list again and shows entities added since.
                Func<string> entityList = () => (string)page.Callback(entities, "show", new { collectionKey = "entities" })["data"];

                // An entity from a database table, after a preview of its data.
                var entityEditor = page.Instance("EntityEditor");
                // Tables are addressed as "Table>schema.table"; the preview holds mt_product's
                // rows, among them Pen.
                Assert.Contains("Pen", (string)page.Callback(entityEditor, "Preview", new { table = "Table>public.mt_product" })["data"]);
                var added = page.Callback(entityEditor, "Save", new { name = "Products", table = "Table>public.mt_product" });
                Assert.True(added.Succeeded, added.Error);
                var list = entityList();
                // Entities generated from tables are named after them, mt_order becoming "Mt
                // Order".
                var order = Key(list, "Mt Order");
                var customer = Key(list, "Mt Customer");
                var product = Key(list, "Products");
                Assert.NotEmpty(product);

                // Attributes: a column, an SQL expression, an attribute of the related customer.
                var columns = page.Instance("ColumnSelector");
                Assert.Contains("product_id", (string)page.Callback(columns, "show", new { entityId = order })["data"]);
                Assert.True(page.Callback(columns, "commit", new { entityId = order, name = "Product id", description = "", expression = "product_id" }).Succeeded);
                var expressions = page.Instance("AttributeExpressionEditor");
                // The preview computes over the table's rows: order 1's amount 10.5 times 2 gives
                // 21.00.
                Assert.Contains("21.00", (string)page.Callback(expressions, "Preview", new { entityId = order, expression = "amount * 2" })["data"]);
                var expression = page.Callback(expressions, "Save", new { entityId = order, name = "Double amount", expression = "amount * 2" });
                Assert.True(expression.Succeeded, expression.Error);
                var tree = page.Instance("EntityTree");
                var roles = JArray.Parse((string)page.Callback(tree, "getItems", new { path = "", entityId = order })["jsonData"]);
                // The first to-one role of the order, here the relation to the customer, whose
                // path leads to the customer's attributes.
                var rolePath = (string)roles.First(x => (string)x["attr"]["rel"] == "role-single")["attr"]["path"];
                var related = JArray.Parse((string)page.Callback(tree, "getItems", new { path = rolePath, entityId = order })["jsonData"]);
                var customerName = (string)related.First(x => (string)x["data"] == "Name")["attr"]["id"];
                // Bindings are the role's second path segment, then ";", then the customer's Name
                // attribute id.
                var reference = page.Callback(page.Instance("AttributeSelector"), "Create", new { entityId = order, bindings = rolePath.Split('/')[1] + ";" + customerName, name = "Customer name", description = "" });
                Assert.True(reference.Succeeded, reference.Error);
                var attributes = (string)page.Callback(Part(page, "ModelEditor", 5), "show", new { entityId = order })["data"];
                Assert.Contains(">Double amount<", attributes);
                Assert.Contains(">Customer name<", attributes);

                // A relation of the order's product_id to the products.
                var relation = page.Callback(page.Instance("RoleEditor"), "create", new { name = "Product", description = "", baseData = "[" + order + "::$product_id$]", relatedData = "[" + product + "::$id$]", roleId = "" });
                Assert.True(relation.Succeeded, relation.Error);
                Assert.Contains(">Product<", (string)page.Callback(Part(page, "ModelEditor", 6), "show", new { collectionKey = order })["data"]);

                // A security filter on the customers: their city equal to the user's value.
                var city = AttributeId((string)page.Callback(Part(page, "ModelEditor", 5), "show", new { entityId = customer })["data"], "City");
                // Department exists only through Keys; without it this filter fails validation, as
                // ModelScreensRules checks.
                var filter = page.Callback(page.Instance("SecurityFilterEditor"), "Apply", new { entityId = customer, filterName = "By city", attributeId = city, functionName = "EqualTo", userContextKey = "Department" });
                Assert.True(filter.Succeeded, filter.Error);

                // The expression attribute changed in its own dialog; variations regenerated.
                var doubled = AttributeId(attributes, "Double amount");
                // The second expression editor instance is the edit dialog: it renames the
                // attribute and changes its expression to amount * 3.
                Assert.True(page.Callback(page.Instance("AttributeExpressionEditor", 1), "Save", new { entityId = order, attributeId = doubled, name = "Triple amount", expression = "amount * 3" }).Succeeded);
                // Regenerates the variations of the Ordered attribute from the date column.
                Assert.True(page.Callback(editor, "Regenerate", new { itemType = "attribute", itemId = AttributeId(attributes, "Ordered"), actionType = "variations" }).Succeeded);

                // Draft, validation, connection string, rename, deploy.
                Assert.Equal("", (string)page.Callback(editor, "Save", new { autosaveMode = false })["validateMessages"]);
                Assert.NotNull(Stored(s => s.FindModelDraft(model.Id.ToString(), SiteHost.Admin)));
                Assert.Equal("success", (string)page.Callback(editor, "Validate")["validateResult"]);
                // The database named here lacks the model's tables, so the change is refused with
                // the missing table named.
                var elsewhere = page.Callback(editor, "UpdateConnectionString", new { connectionString = "provider=POSTGRESQL;server=127.0.0.1;port=54329;database=postgres;user id=quaveren;password=quaveren;" });
                Assert.Contains("public.mt_order is not in the database", elsewhere.Error);
                // The same database reached through localhost is accepted; the new host later
                // shows up in the deployed content.
                Assert.True(page.Callback(editor, "UpdateConnectionString", new { connectionString = "provider=POSTGRESQL;" + ModelData.PostgreSql.Replace("127.0.0.1", "localhost") }).Succeeded);
                Assert.True(page.Callback(editor, "RenameModel", new { newName = name + " edited" }).Succeeded);
                // The rename and the edits reach the store in a single deployment: version 2,
                // under the new name.
                Assert.Equal("success", (string)page.Callback(editor, "Deploy", new { comment = "edited" })["validateResult"]);

                var deployed = Named(name + " edited");
                Assert.Equal(2, deployed.Version);
                var content = Content(deployed);
                foreach (var text in new[] { "Products", "Triple amount", "amount * 3", "Customer name", "By city", "localhost" })
                    Assert.Contains(text, content);
                // Deploying removes the admin's draft of the model.
                Assert.Null(Stored(s => s.FindModelDraft(model.Id.ToString(), SiteHost.Admin)));
            }
        }

        /// <summary>
        /// The built-in accounts have no user context keys (only the LDAP provider maps some): the
        /// test's provider adds "Department" to the controller's (keys and users' contexts), for
        /// the security filter and the validation of the models that use it.
        /// </summary>
        private IDisposable Keys()
        {
            // The provider registration is replaced by a factory, so the wrapped provider is built
            // when the container asks for it.
            var container = _controller.Container;
            container.Remove<ISecurityProvider>();
            container.Insert<ISecurityProvider>(() => new KeysProvider(new SecurityProvidersRegistry(container).CreateProvider()));
            // Disposal registers the unwrapped default provider again.
            return new Restore(() =>
            {
                container.Remove<ISecurityProvider>();
                container.Insert<ISecurityProvider>(() => new SecurityProvidersRegistry(container).CreateProvider());
            });
        }

        /// <summary>
        /// Runs the given action when disposed, so a using block can undo a change.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly Action _restore;

            public Restore(Action restore) => _restore = restore;

            public void Dispose() => _restore();
        }

        /// <summary>
        /// Passes every call to the wrapped provider except the contexts, which gain Department,
        /// and the keys.
        /// </summary>
        private sealed class KeysProvider : ISecurityProvider
        {
            private readonly ISecurityProvider _provider;

            public KeysProvider(ISecurityProvider provider) => _provider = provider;

            public string CreateToken(string username, string password, string custom) => _provider.CreateToken(username, password, custom);
            public bool ValidateToken(string token) => _provider.ValidateToken(token);
            public void DisposeToken(string token) => _provider.DisposeToken(token);
            public IEnumerable<IRole> FilterRoles(string token, IEnumerable<IRole> roles) => _provider.FilterRoles(token, roles);
            public UserDescription GetUserDescription(string token) => _provider.GetUserDescription(token);
            public UserContext GetUserContext(string token) => new WithDepartment(_provider.GetUserContext(token));
            public UserContext GetAdminContext() => new WithDepartment(_provider.GetAdminContext());
            /// <summary>
            /// Reports only Department, not the wrapped provider's keys.
            /// </summary>
            public IEnumerable<string> GetUserContextKeys() => new[] { "Department" };
            public string GetCacheKeySalt(string token) => _provider.GetCacheKeySalt(token);
        }

        /// <summary>
        /// A user context that answers Department with Sales and passes any other key to the
        /// wrapped context.
        /// </summary>
        private sealed class WithDepartment : UserContext
        {
            private readonly UserContext _context;

            public WithDepartment(UserContext context) => _context = context;

            /// <summary>
            /// The wrapped keys plus Department; e.g. uid becomes uid, Department. A null wrapped
            /// context gives just Department.
            /// </summary>
            public override string[] Keys => (_context?.Keys ?? new string[0]).Concat(new[] { "Department" }).ToArray();
            /// <summary>
            /// For other keys with a null wrapped context the result is null.
            /// </summary>
            public override string GetValue(string key) => key == "Department" ? "Sales" : _context?.GetValue(key);
            public override string[] GetValues(string key) => key == "Department" ? new[] { "Sales" } : _context?.GetValues(key);
        }
    }
}
