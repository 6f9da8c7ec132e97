/*
 * Checks the refusals and rules the model screen jobs rely on. Uploads are refused when the file
 * is no model or would replace a model with one of another id. The editor rejects a bad name, an
 * unreachable database and an unknown user-context key. A later page resumes a saved draft. The
 * screen tests reuse ModelData's tables and file and the markup helpers of ModelScreensJobs. The
 * last two tests use the editor's format provider and a saved model directly, without a page.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.ReportServices;
using QuaveRen.Tests.Screens;
using QuaveRen.Tests.Site;
using TeslaDb.Common;
using Xunit;

namespace QuaveRen.Tests.Models
{
    /// <summary>
    /// The rules the model screens' jobs rest on: what the upload and the editor refuse, the
    /// draft a later session resumes, and the names a saved model file gives its enum values.
    /// </summary>
    [Collection("Controller")]
    public class ModelScreensRules
    {
        private readonly ControllerFixture _controller;

        public ModelScreensRules(ControllerFixture controller)
        {
            _controller = controller;
            SiteHost.Start(controller);
            ModelData.CreateTables();
        }

        /// <summary>
        /// Same lookup as in ModelScreensJobs: the first stored model with exactly this name, or
        /// null.
        /// </summary>
        private IDocumentEnvelope<Model> Named(string name)
        {
            using (var session = _controller.Container.Get<IDocumentEngine>().OpenSession(Users.LocalAdmin))
                return session.GetCollection<Model>().Scan().FirstOrDefault(x => x.Value.Name == name);
        }

        [Fact]
        public void UploadsThatAreNoModelOrWouldChangeAModelsIdAreRefused()
        {
            using (ServicesHost.Licensed(_controller))
            {
                var name = "mt-refused-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                var page = AdminPage.Open("/admin/models.aspx");
                // Bytes that are not a model are rejected with a message, and nothing is stored
                // under the name.
                page.Upload(name + ".datamodel", Encoding.UTF8.GetBytes("no model"));
                Assert.Contains("Model could not be loaded", page.Html);
                Assert.Null(Named(name));

                SemanticModel model;
                page.Upload(name + ".datamodel", ModelData.ModelFile(out model));
                // Each ModelFile call generates a new model with its own id, so replacing with the
                // second file would change the stored id; it is refused and the model stays at
                // version 1.
                page.Upload(name + ".datamodel", ModelData.ModelFile(out model));
                page.PostBack(null, "Replace");
                Assert.Contains("Cannot change model id.", page.Html);
                Assert.Equal(1, Named(name).Version);
            }
        }

        [Fact]
        public void TheEditorRefusesBadNamesUnreachableDatabasesAndUnknownUserKeys_AndALaterSessionResumesTheDraft()
        {
            using (ServicesHost.Licensed(_controller))
            {
                var name = "mt-rules-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                SemanticModel model;
                AdminPage.Open("/admin/models.aspx").Upload(name + ".datamodel", ModelData.ModelFile(out model));
                var page = AdminPage.Open("/admin/modeleditor.aspx?Id=" + model.Id);
                var editor = page.Instance("ModelEditor");
                Assert.True(page.Callback(editor, "Load", new { useDraft = false }).Succeeded);

                // The name "a/b" is refused with the naming rule's message, and the stored name
                // stays as uploaded.
                Assert.Contains("must not start with a dot", page.Callback(editor, "RenameModel", new { newName = "a/b" }).Error);
                // A database that does not exist cannot take the model's connection.
                Assert.False(page.Callback(editor, "UpdateConnectionString", new { connectionString = "provider=POSTGRESQL;" + ModelData.PostgreSql.Replace("database=quaveren", "database=mt_none") }).Succeeded);
                Assert.Equal(name, Named(name).Value.Name);

                // An entity added and kept as a draft: a later session resumes it, or the model.
                Assert.True(page.Callback(page.Instance("EntityEditor"), "Save", new { name = "Products", table = "Table>public.mt_product" }).Succeeded);
                // Saves the added entity as a draft only; nothing is deployed.
                Assert.Equal("", (string)page.Callback(editor, "Save", new { autosaveMode = false })["validateMessages"]);
                // A second page opening the same model stands for a later session.
                var later = AdminPage.Open("/admin/modeleditor.aspx?Id=" + model.Id);
                Func<bool, string> entities = useDraft =>
                {
                    Assert.True(later.Callback(later.Instance("ModelEditor"), "Load", new { useDraft }).Succeeded);
                    return (string)later.Callback(ModelScreensJobs.Part(later, "ModelEditor", 4), "show", new { collectionKey = "entities" })["data"];
                };
                // Loading with the draft shows the added entity; loading the stored model does
                // not.
                Assert.Contains(">Products<", entities(true));
                Assert.DoesNotContain(">Products<", entities(false));

                // A security filter on a key the users' contexts lack: no draft, no deployment.
                var customers = ModelScreensJobs.Key(entities(false), "Mt Customer");
                var city = ModelScreensJobs.AttributeId((string)later.Callback(ModelScreensJobs.Part(later, "ModelEditor", 5), "show", new { entityId = customers })["data"], "City");
                // No Keys here, so the users' contexts lack Department: the filter applies, but
                // Save reports messages, Deploy returns error and the model stays at version 1.
                Assert.True(later.Callback(later.Instance("SecurityFilterEditor"), "Apply", new { entityId = customers, filterName = "By city", attributeId = city, functionName = "EqualTo", userContextKey = "Department" }).Succeeded);
                Assert.NotEqual("", (string)later.Callback(later.Instance("ModelEditor"), "Save", new { autosaveMode = false })["validateMessages"]);
                Assert.Equal("error", (string)later.Callback(later.Instance("ModelEditor"), "Deploy", new { comment = "filtered" })["validateResult"]);
                Assert.Equal(1, Named(name).Version);
            }
        }

        [Fact]
        public void TheFormatOfAnAttributeWithoutAFixedFormatCanBeEdited()
        {
            // A number attribute whose format is not fixed renders an enabled format select.
            var attribute = new QuaveRen.DataModel.SemanticModeling.Definition.Attribute { DataType = DataType.Number };
            var html = new Server.Management.Controls.ModelEditorImpl.AttributeFormatProvider("Format", System.Globalization.CultureInfo.InvariantCulture).RenderValue("", attribute);
            Assert.Contains("<select name=\"Format\"", html);
            Assert.DoesNotContain("disabled", html);
        }

        [Fact]
        public void ASavedModelNamesAliasedEnumValuesAsTheFileFormatDoes()
        {
            SemanticModel model;
            ModelData.ModelFile(out model);
            // The first attribute and first role are set to values the file writes under other
            // names: Currency as Float, ManyToOne as OptionalOne.
            var attribute = model.Entities.SelectMany(x => x.Attributes).First();
            attribute.DataType = DataType.Currency;
            model.Entities.SelectMany(x => x.Roles).First().Cardinality = Cardinality.ManyToOne;
            using (var stream = new MemoryStream())
            {
                new SemanticModelDefinition(model).Save(stream);
                var text = Encoding.UTF8.GetString(stream.ToArray());
                Assert.Contains("<DataType>Float</DataType>", text);
                Assert.Contains("<Cardinality>OptionalOne</Cardinality>", text);
                Assert.DoesNotContain("Currency", text);
                Assert.DoesNotContain("ManyToOne", text);
            }
        }
    }
}
