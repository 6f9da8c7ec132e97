/*
 * Tests how uploaded documents are validated: which validator each resource kind gets, when a page
 * report's data source counts as bound to a semantic model, how report custom properties are read,
 * and how a model's connection string is filled in from a user context. xUnit creates a new
 * instance for each test, so each test gets its own temporary directory from the constructor, and
 * Dispose removes it. Validate, PageReport, SemanticReport, Utf8 and GenerateModel come from
 * ValidationJobs through the static import.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Security;
using QuaveRen.Server.Validation;
using Xunit;
using static QuaveRen.Tests.Validation.ValidationJobs;

namespace QuaveRen.Tests.Validation
{
    /// <summary>
    /// The rules the uploads rest on: which validator a document gets, how a report names its
    /// model, and the user context a model's connection is made with.
    /// </summary>
    public sealed class ValidationRules : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format gives each instance a distinct folder, so tests that run at the
        /// same time never share a database file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quaveren-validation-" + Guid.NewGuid().ToString("N"));

        public ValidationRules()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the database that GenerateModel writes here.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Exposes one key, "Db", and any other key yields null, so GetValues returns an array
        /// holding a single null for an unknown key.
        /// </summary>
        private sealed class Context : UserContext
        {
            private readonly string _db;

            public Context(string db)
            {
                _db = db;
            }

            public override string[] Keys => new[] { "Db" };

            public override string GetValue(string key) => key == "Db" ? _db : null;

            public override string[] GetValues(string key) => new[] { GetValue(key) };
        }

        [Fact]
        public void EachDocumentKindGetsItsOwnCheck()
        {
            // Only assemblies among the resources are checked; an unknown kind is refused.
            Assert.Empty(Validate(new Resource { MimeType = "image/png" }, "anything").Errors);
            Assert.Equal("Unknown resource content type.", Validate(new Image(), "<Image />").Errors.Single());
            Assert.True(Validate(new ScheduleTemplate(), "<SharedPolicyTemplate").HasFatalErrors);
            Assert.Throws<NotSupportedException>(() => Validate(new Report { Type = ReportType.Unknown }, "<Report />"));

            // A report is semantic only with the semantic provider and both connection keys.
            var id = Guid.NewGuid();
            // Wraps the given provider and connection string in one data source, and succeeds only
            // if ResolveModel accepts it and returns this id with version 3.
            Func<string, string, bool> resolves = (provider, connection) =>
            {
                Guid modelId;
                int version;
                var report = PageReport("<DataSource Name=\"M\"><ConnectionProperties><DataProvider>" + provider + "</DataProvider><ConnectString>" + connection +
                                        "</ConnectString></ConnectionProperties></DataSource>");
                return ReportUtility.ResolveModel(new MemoryStream(Utf8(report)), out modelId, out version) && modelId == id && version == 3;
            };
            // Key matching ignores case and the spaces around names and values, and it tolerates a
            // trailing semicolon.
            Assert.True(resolves("SemanticDP", " initial catalog = " + id + " ; Version= 3;"));
            // Both keys are present, but a provider other than SemanticDP is still rejected.
            Assert.False(resolves("SQLITE", "Initial Catalog=" + id + ";Version=3"));
            Assert.False(resolves("SemanticDP", "Initial Catalog=" + id));
            // The version must parse as an integer.
            Assert.False(resolves("SemanticDP", "Initial Catalog=" + id + ";Version=three"));

            var validator = ValidatorFactory.CreateValidator(ResourceType.SemanticReport, new ValidateImpl.ResourceProvider(new SemanticModel()));
            Assert.Equal("A report isn't bound to a semantic model.",
                validator.Validate(new MemoryStream(Utf8(PageReport("")))).Errors.Single());
            Assert.Equal("A connection string cannot be converted to DataModel.",
                validator.Validate(new MemoryStream(Utf8(SemanticReport(id, 1, "").Replace(";Version=1", ""))) ).Errors.Single());
        }

        [Fact]
        public void ReportPropertiesAreReadFromTheDefinition()
        {
            Func<string, XDocument> report = rest => XDocument.Parse(PageReport("", rest: rest));
            Func<string, string, string> property = (name, value) =>
                "<CustomProperties><CustomProperty><Name>" + name + "</Name><Value>" + value + "</Value></CustomProperty></CustomProperties>";

            Assert.True(ReportUtility.IsMaster(report(property("IsMaster", "TRUE"))));
            // "TRUE" is accepted, but "yes" is not.
            Assert.False(ReportUtility.IsMaster(report(property("IsMaster", "yes"))));
            Assert.Equal(Tuple.Create("m1", 4), Tuple.Create(ReportUtility.ResolveModelId(report(property("_web_designer_model_id", "m1"))),
                ReportUtility.ResolveModelVersion(XDocument.Parse(PageReport("", rest: property("_web_designer_model_version", "4"))))));
            Assert.Null(ReportUtility.ResolveThemeId(report(property("Theme", "theme.rdlx-theme"))));
            // An orientation value that isn't recognised falls back to Portrait.
            Assert.Equal(ReportOrientation.Portrait, ReportUtility.ResolveOrientation(report(property("PaperOrientation", "Sideways")), ReportEngineType.PageReport));
            // A FixedPage inside ReportItems alone does not make IsCpl true.
            Assert.False(ReportUtility.IsCpl(XDocument.Parse(PageReport("").Replace("<ReportItems />", "<ReportItems><FixedPage /></ReportItems>"))));
        }

        [Fact]
        public void ModelConnectsWithTheUserContext()
        {
            SemanticModel model;
            var database = Path.Combine(_dir, "data.db");
            // The real database path is replaced with a %UserContext.Db% placeholder in the same
            // folder, so the connection reaches the generated file only when the context supplies
            // "data.db".
            var text = Encoding.UTF8.GetString(GenerateModel(database, out model)).Replace(database, Path.Combine(_dir, "%UserContext.Db%"));

            Assert.Empty(ValidateImpl.ValidateModel(Utf8(text), () => new Context("data.db")).Errors);
            // With "other.db", the model still loads without fatal errors, but its table is
            // reported as missing from the provider.
            var unknown = ValidateImpl.ValidateModel(Utf8(text), () => new Context("other.db"));
            Assert.False(unknown.HasFatalErrors);
            Assert.Contains("A table 'vl_customer' is not found in an underlying provider.", unknown.Errors);
        }
    }
}
