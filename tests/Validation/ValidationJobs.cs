/*
 * Checks the validation and description services on in-memory uploads of every kind. Helpers build
 * the inputs: page reports from XML fragments, semantic models generated from a SQLite table,
 * serialized semantic queries, and strong-named assemblies emitted at run time. Uploads pass
 * through Validate in gzip form. Tests that need stored dependencies, such as model versions or an
 * assembly resource, put them into a document store that each test instance creates in its own
 * temp directory and deletes on Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Validation.Describe;
using TeslaDb.Common;
using TeslaDb.Documents;
using GrapeCity.QuaveRen;
using Parameter = GrapeCity.QuaveRen.SectionReportModel.Parameter;
using Xunit;
using Image = System.Drawing.Image;
using Resource = QuaveRen.Server.Documents.Resource;

namespace QuaveRen.Tests.Validation
{
    /// <summary>
    /// The uploads validation serves: a report, model, theme, style or image is refused when bad
    /// and described when good. Models live in a SQLite database and in a document store.
    /// </summary>
    public sealed class ValidationJobs : IDisposable
    {
        /// <summary>
        /// Root namespaces the tests place on generated page report, theme and style sheet XML so
        /// that they are recognised as those kinds.
        /// </summary>
        internal const string RdlNamespace = "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition";
        internal const string ThemeNamespace = "http://www.datadynamics.com/sidewinder/theme";
        internal const string StyleNamespace = "urn:xmlns:com:datadynamics:data:ieData:StyleSheet1";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "quaveren-validation-" + Guid.NewGuid().ToString("N"));
        private readonly IDocumentEngine _engine;

        public ValidationJobs()
        {
            Directory.CreateDirectory(_dir);
            // A fresh store for each test instance holding the Model, Report and Resource types,
            // which the validators look up through a session.
            _engine = new EngineBuilder { DbFile = new FileInfo(Path.Combine(_dir, "store.db")), CreateNew = true }
                .AddDocumentType<Model>()
                .AddDocumentType<Report>()
                .AddDocumentType<Resource>()
                .Build();
        }

        public void Dispose()
        {
            // The engine is closed first because its store file lies in the directory being
            // deleted.
            _engine.Dispose();
            Directory.Delete(_dir, true);
        }

        internal static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

        internal static byte[] Gzip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The inner using closes the GZipStream before ToArray, which writes the
                // compressed trailer; reading output earlier would give truncated gzip data.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        /// <summary>
        /// ValidateImpl takes the content gzipped, so the text is encoded to UTF-8 and compressed
        /// here. Without a session, checks against stored documents have nothing to look up.
        /// </summary>
        internal static ValidationResult Validate(QuaveRen.Server.Extensibility.Document document, string content, IDocumentSession session = null) =>
            ValidateImpl.Validate(document, Gzip(Utf8(content)), session, () => null);

        /// <summary>
        /// Example: PageReport("&lt;X/&gt;") yields a Report with &lt;X/&gt; under DataSources,
        /// empty DataSets, no extra elements and an empty Body.
        /// </summary>
        internal static string PageReport(string dataSources, string dataSets = "", string rest = "") =>
            "<Report xmlns=\"" + RdlNamespace + "\"><DataSources>" + dataSources + "</DataSources><DataSets>" + dataSets + "</DataSets>" + rest +
            "<Body><ReportItems /></Body></Report>";

        /// <summary>
        /// A SQLite table and the semantic model generated from it, as the bytes of the model file.
        /// </summary>
        internal static byte[] GenerateModel(string databaseFile, out SemanticModel model)
        {
            // CREATE TABLE IF NOT EXISTS lets two models be generated from the same database file,
            // as the semantic test does.
            using (var connection = (IRelationalDbConnection)DataProviderRegistry.GetFactory("SQLITE").CreateConnection("Data Source=" + databaseFile))
            {
                connection.Open();
                using (var command = connection.UnderlayingConnection.CreateCommand())
                {
                    command.CommandText = "CREATE TABLE IF NOT EXISTS vl_customer (id INT PRIMARY KEY, name VARCHAR(40) NOT NULL)";
                    command.ExecuteNonQuery();
                }
            }
            var dataSource = new RelationalDataSource("DataSource", "SQLITE", "Data Source=" + databaseFile);
            // The view covers only vl_customer, so the model generated from it holds a single
            // entity, which callers take with Single.
            var view = DataSourceViewManager.GenerateDataSourceView(dataSource, null, update: true, loadRelations: true,
                unitNames: new[] { new DbTableName("", "vl_customer").ToString() });
            model = SemanticModelManager.Generate(view, null);
            using (var stream = new MemoryStream())
            {
                new SemanticModelDefinition(model).Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A semantic query over the entity's name attribute, as report XML text.
        /// </summary>
        internal static string NameQuery(Entity entity)
        {
            // Builds one hierarchy on the entity that groups by its Name attribute. Single throws
            // unless exactly one attribute is called Name.
            var query = new SemanticQuery();
            var hierarchy = new Hierarchy { BaseEntity = entity };
            var name = entity.Attributes.Single(x => x.Name == "Name");
            hierarchy.Groupings.Add(new Grouping("Name", new Expression("Name", new AttributeReferenceNode(name))));
            query.Hierarchies.Add(hierarchy);
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new SemanticQuerySerializationManager().Write(query, writer);
            // The query XML is escaped because it is embedded as the text of a CommandText
            // element, not as markup.
            return SecurityElement.Escape(text.ToString());
        }

        /// <summary>
        /// The connect string names the model id and version, for example Initial
        /// Catalog=&lt;id&gt;;Version=1, which DescribeReport reads back as ModelId and
        /// ModelVersion.
        /// </summary>
        internal static string SemanticReport(Guid modelId, int version, string commandText) =>
            PageReport("<DataSource Name=\"Model\"><ConnectionProperties><DataProvider>SemanticDP</DataProvider><ConnectString>Initial Catalog=" +
                       modelId + ";Version=" + version + "</ConnectString></ConnectionProperties></DataSource>",
                "<DataSet Name=\"Customers\"><Query><DataSourceName>Model</DataSourceName><CommandText>" + commandText + "</CommandText></Query></DataSet>");

        [Fact]
        public void PageAndSectionReportsAreDescribedAndValidated()
        {
            var rdl = PageReport(
                "<DataSource Name=\"Main\"><ConnectionProperties><DataProvider>SQLITE</DataProvider><ConnectString>Data Source=x.db</ConnectString></ConnectionProperties></DataSource>",
                rest: "<ReportParameters><ReportParameter Name=\"City\"><DataType>String</DataType><Prompt>City</Prompt></ReportParameter></ReportParameters>" +
                      "<CustomProperties><CustomProperty><Name>Theme</Name><Value>server:///theme/t1</Value></CustomProperty>" +
                      "<CustomProperty><Name>PaperOrientation</Name><Value>Landscape</Value></CustomProperty></CustomProperties>");

            var page = DescribeImpl.DescribeReport(Utf8(rdl));

            Assert.Equal(ReportType.Rdl, page.Type);
            // The embedded SQLITE data source and the City parameter make the report count as
            // parametrized with an embedded data source.
            Assert.True(page.IsParametrized && page.HasEmbeddedDataSource && page.IsCpl && !page.IsMaster);
            Assert.Equal(ReportOrientation.Landscape, page.Orientation);
            // The theme is referenced through a custom property, and only its last path segment,
            // t1, becomes ThemeId.
            Assert.Equal("t1", (string)page.ThemeId);
            Assert.False(Validate(page, rdl).HasFatalErrors);
            // Unclosed XML and an unknown root both give fatal errors instead of exceptions.
            Assert.True(Validate(page, "<Report><DataSets>").HasFatalErrors);
            Assert.True(Validate(page, "<Layout />").HasFatalErrors);

            const string layout = "<QuaveRenLayout Name=\"Sales\"><PageSettings Orientation=\"2\" /><Parameters><Parameter Key=\"Year\" Prompt=\"Year\" /></Parameters>" +
                                  "<Sections><Section Name=\"Detail\"><Control Type=\"TextBox\" Name=\"t\" /></Section></Sections></QuaveRenLayout>";
            var section = DescribeImpl.DescribeReport(Utf8(layout));

            Assert.Equal(ReportType.FreeForm, section.Type);
            Assert.Equal(ReportOrientation.Landscape, section.Orientation);
            Assert.True(section.IsParametrized);
            Assert.False(Validate(section, layout).HasFatalErrors);
            // Swapping the control type to OLEObject leaves well-formed XML but gives exactly one
            // fatal error.
            var ole = Validate(section, layout.Replace("TextBox", "OLEObject"));
            Assert.True(ole.HasFatalErrors);
            Assert.Equal("OLE objects are not supported.", ole.Errors.Single());

            // Describing, unlike validating, throws on an unknown root, with the code
            // UnknownReportType.
            var unknown = Assert.Throws<ValidationException>(() => DescribeImpl.DescribeReport(Utf8("<Layout />")));
            Assert.Equal("UnknownReportType", unknown.Result.ErrorsInfo.Single().ErrorCode);
        }

        [Fact]
        public void SemanticReportIsValidatedAgainstTheModelVersionsInStorage()
        {
            SemanticModel first, second;
            var database = Path.Combine(_dir, "data.db");
            // Version 1 bytes, plus the model whose entity is used to build queries valid for it.
            var v1 = GenerateModel(database, out first);
            // A regenerated model has new entity ids: a query made for version 1 fails on version 2.
            var v2 = Utf8(Encoding.UTF8.GetString(GenerateModel(database, out second)).Replace(second.Id.ToString(), first.Id.ToString()));
            using (var session = _engine.OpenSession(Users.LocalAdmin))
            {
                var models = session.GetCollection<Model>();
                // Put with a null envelope creates the model; Get returns its envelope, and
                // passing that to the next Put stores v2 as a newer version of the same id.
                var envelope = models.Get(models.Put(new Model { Id = first.Id.ToString(), Name = "Customers" }, null, v1, "v1"));
                models.Put(new Model { Id = first.Id.ToString(), Name = "Customers" }, envelope, v2, "v2");
                session.ApplyChanges();

                Assert.Equal(first.Id.ToString(), DescribeImpl.DescribeDataModel(v1).Id);
                var oldReport = SemanticReport(first.Id, 1, NameQuery(first.Entities.Single()));
                // With a session the description binds the report to the model id and version from
                // the connect string.
                var report = DescribeImpl.DescribeReport(Utf8(oldReport), session);
                Assert.Equal(ReportType.Semantic, report.Type);
                Assert.Equal(Tuple.Create(first.Id.ToString(), (int?)1), Tuple.Create(report.ModelId, report.ModelVersion));

                Assert.False(Validate(report, oldReport, session).HasFatalErrors);
                Assert.Equal(1, report.ModelVersion);

                // The connect string still says version 1, but the query uses the entity of
                // version 2. Validation passes and moves report.ModelVersion to 2, the version the
                // query compiles against.
                var newReport = SemanticReport(first.Id, 1, NameQuery(second.Entities.Single()));
                Assert.False(Validate(report, newReport, session).HasFatalErrors);
                Assert.Equal(2, report.ModelVersion);

                report.ModelVersion = 1;
                // A random entity id matches no version, so the compile fails and ModelVersion is
                // left at 1.
                var lost = Validate(report, SemanticReport(first.Id, 1, NameQuery(first.Entities.Single()).Replace(first.Entities.Single().Id.ToString(), Guid.NewGuid().ToString())), session);
                Assert.True(lost.HasFatalErrors);
                Assert.StartsWith("Compilation error: The entity", lost.Errors.First());
                Assert.Equal(1, report.ModelVersion);

                var unbound = new Report { Type = ReportType.Rdl, ModelId = Guid.NewGuid().ToString(), ModelVersion = 2 };
                // A model id absent from the store gives this single message, with the id and
                // version filled in.
                Assert.Equal("The model " + unbound.ModelId + " (version 2) the report is bound to is not found.", Validate(unbound, oldReport, session).Errors.Single());
            }
        }

        /// <summary>
        /// An assembly of two section report classes, Shop.Sales (with a parameter the user is
        /// asked for) and Shop.Stock; signed unless told otherwise.
        /// </summary>
        internal static byte[] EmitReports(string directory, bool signed = true)
        {
            // A new name on each call lets two assemblies be emitted into the same directory and
            // the same AppDomain, as the code-based test does.
            var name = new AssemblyName("Shop" + Guid.NewGuid().ToString("N"));
            if (signed)
            {
                // A 1024-bit RSA key pair gives the assembly a strong name and so a public key
                // token; the unsigned variant lacks one.
                using (var rsa = new RSACryptoServiceProvider(1024))
                    name.KeyPair = new StrongNameKeyPair(rsa.ExportCspBlob(true));
            }
            // Save access lets the dynamic assembly be written to a file in the given directory.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, directory);
            var module = assembly.DefineDynamicModule(name.Name, name.Name + ".dll");
            // Stock derives from SectionReport with only the default constructor, so it declares
            // no parameters.
            module.DefineType("Shop.Stock", TypeAttributes.Public, typeof(SectionReport)).CreateType();
            var sales = module.DefineType("Shop.Sales", TypeAttributes.Public, typeof(SectionReport));
            // Constructor body, with stack effects: this then base ctor; this, get_Parameters
            // gives [c]; newobj gives [c,p]; dup gives [c,p,p]; 1 gives [c,p,p,1]; set_PromptUser
            // leaves [c,p]; Add leaves []. So this.Parameters.Add(new Parameter { PromptUser =
            // true }).
            var il = sales.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(SectionReport).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(SectionReport).GetProperty("Parameters").GetGetMethod());
            il.Emit(OpCodes.Newobj, typeof(Parameter).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Callvirt, typeof(Parameter).GetProperty("PromptUser").GetSetMethod());
            il.Emit(OpCodes.Callvirt, typeof(Collection<Parameter>).GetMethod("Add"));
            il.Emit(OpCodes.Ret);
            sales.CreateType();
            assembly.Save(name.Name + ".dll");
            // The bytes are read back from the saved file, and the tests upload them as the
            // assembly.
            return File.ReadAllBytes(Path.Combine(directory, name.Name + ".dll"));
        }

        [Fact]
        public void CodeBasedReportsAreDescribedAndValidated()
        {
            var assembly = EmitReports(_dir);

            var info = DescribeImpl.DescribeAssembly(assembly);

            Assert.Empty(info.ValidationResult.Errors);
            // Sales is parametrized because of the prompted parameter its constructor adds.
            // Ordering makes the check independent of the order in which classes are found.
            Assert.Equal(new[] { "Shop.Sales:True", "Shop.Stock:False" }, info.Reports.Select(x => x.ClassName + ":" + x.IsParametrized).OrderBy(x => x));
            // Two bytes that start like an executable but are not an assembly give a fatal error.
            Assert.True(DescribeImpl.DescribeAssembly(Utf8("MZ")).ValidationResult.HasFatalErrors);
            var unsigned = DescribeImpl.DescribeAssembly(EmitReports(_dir, signed: false));
            // The unsigned assembly fails on exactly one check, the missing public key token.
            Assert.Equal(new[] { "AssemblyNoPublicKeyToken" }, unsigned.ValidationResult.ErrorsInfo.Select(x => x.ErrorCode));

            using (var session = _engine.OpenSession(Users.LocalAdmin))
            {
                var resource = new Resource { Name = "Shop.dll", MimeType = "application/x-microsoft.net.object.binary" };
                var id = session.GetCollection<Resource>().Add(resource, stream => stream.Write(assembly, 0, assembly.Length));
                session.ApplyChanges();
                // Validating the resource itself, with the same bytes gzipped, passes.
                Assert.False(ValidateImpl.Validate(resource, Gzip(assembly), session, () => null).HasFatalErrors);

                // For a code-based report the validated content is the class name, looked up in
                // the assembly stored under AssemblyResourceId.
                var report = new Report { Type = ReportType.CodeBased, AssemblyResourceId = (string)id };
                Assert.False(Validate(report, "Shop.Sales", session).HasFatalErrors);
                Assert.Equal("Report with specified class name Shop.Lost was not found in assembly.", Validate(report, "Shop.Lost", session).Errors.Single());
                report.AssemblyResourceId = null;
                // With no resource id the class is not looked up at all, and only this message is
                // given.
                Assert.Equal("The assembly uri is missing.", Validate(report, "Shop.Sales", session).Errors.Single());
            }
        }

        [Fact]
        public void ModelIsCheckedAgainstItsDatabase()
        {
            SemanticModel model;
            var database = Path.Combine(_dir, "data.db");
            var bytes = GenerateModel(database, out model);

            // The model is checked against the live SQLite table it was generated from and passes
            // with no errors at all.
            var good = ValidateImpl.ValidateModel(bytes, () => null);
            Assert.False(good.HasFatalErrors);
            Assert.Empty(good.Errors);

            // Renaming the table in the model text points it at a table the database lacks.
            var missing = ValidateImpl.ValidateModel(Utf8(Encoding.UTF8.GetString(bytes).Replace("vl_customer", "vl_client")), () => null);
            Assert.Contains("A table 'vl_client' is not found in an underlying provider.", missing.Errors);

            // A binding the view lacks fails the compile, whose message the error shows.
            model.Entities.Single().Attributes.Single(x => x.Name == "Name").Binding = new ColumnBinding("nom");
            using (var stream = new MemoryStream())
            {
                new SemanticModelDefinition(model).Save(stream);
                Assert.Contains("Compilation error: Invalid attribute binding. (Vl Customer.Name: Column 'nom').", ValidateImpl.ValidateModel(stream.ToArray(), () => null).Errors);
            }

            // Unclosed XML is a fatal validation error, not an exception.
            Assert.True(ValidateImpl.ValidateModel(Utf8("<SemanticModel"), () => null).HasFatalErrors);
            // DescribeDataModel throws on unclosed XML and also on a well-formed but empty model
            // element.
            Assert.Throws<ValidationException>(() => DescribeImpl.DescribeDataModel(Utf8("<SemanticModel xmlns=\"http://www.vendor.example/schemas/2008/9/semanticmodeling\"")));
            Assert.Throws<ValidationException>(() => DescribeImpl.DescribeDataModel(Utf8("<SemanticModel xmlns=\"http://www.vendor.example/schemas/2008/9/semanticmodeling\" />")));
        }

        [Fact]
        public void ThemesStylesAndStyleSheetsAreCheckedByTheirSchemas()
        {
            var theme = "<Theme xmlns=\"" + ThemeNamespace + "\"><Colors><Dark1>#000000</Dark1><Accent1>#FF0000</Accent1></Colors>" +
                        "<Fonts><MajorFont><Family>Arial</Family><Size>12pt</Size></MajorFont></Fonts></Theme>";
            Assert.False(Validate(new Theme(), theme).HasFatalErrors);
            // An element the theme schema does not define is fatal.
            Assert.True(Validate(new Theme(), theme.Replace("Dark1", "Darkest")).HasFatalErrors);
            var described = DescribeImpl.DescribeTheme(Utf8(theme));
            // No MinorFont element is given, so MinorFontFamily is null.
            Assert.Equal(new[] { "#000000", "#FF0000", "Arial", "12pt", null }, new[] { described.Dark1, described.Accent1, described.MajorFontFamily, described.MajorFontSize, described.MinorFontFamily });

            var style = "<StyleSheet xmlns=\"" + StyleNamespace + "\"><Style StyleId=\"Title\" FontWeight=\"Bold\" TargetType=\"TextBox\" /></StyleSheet>";
            Assert.False(Validate(new ReportStyle(), style).HasFatalErrors);
            // The same XML passes as a report style and as a style sheet.
            Assert.False(Validate(new StyleSheet(), style).HasFatalErrors);
            Assert.True(Validate(new ReportStyle(), style.Replace("Bold", "Fat")).HasFatalErrors);
            // A theme is refused as a style sheet by the schema check.
            Assert.True(Validate(new StyleSheet(), theme).HasFatalErrors);
            Assert.NotNull(DescribeImpl.DescribeStyle(Utf8(style)));
            // DescribeStyle returns null on unclosed XML rather than throwing.
            Assert.Null(DescribeImpl.DescribeStyle(Utf8("<StyleSheet")));
            Assert.Equal(new[] { "TextBox" }, ReportUtility.GetReportStyleTargets(Utf8(style)));
        }

        [Fact]
        public void ImagesAndDataSourcesAreDescribed()
        {
            byte[] png;
            // A 200×100 bitmap has a 2:1 ratio; the expected 64×32 thumbnail keeps it (200/100 =
            // 64/32).
            using (var bitmap = new Bitmap(200, 100))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }

            var image = DescribeImpl.DescribeImage(png);

            Assert.Equal("image/png", image.MimeType);
            using (var thumbnail = Image.FromStream(new MemoryStream(image.Thumbnail)))
                Assert.Equal(new Size(64, 32), thumbnail.Size);
            // A bare GIF header with nothing after it throws with the code InvalidImageContent.
            var bad = Assert.Throws<ValidationException>(() => DescribeImpl.DescribeImage(Utf8("GIF89a?")));
            Assert.Equal("InvalidImageContent", bad.Result.ErrorsInfo.Single().ErrorCode);

            var dataSource = DescribeImpl.DescribeDataSource(Utf8("<RptDataSource><Name>Main</Name><ConnectionProperties><Extension>SQLITE</Extension>" +
                                                                   "<ConnectString>Data Source=x.db</ConnectString><IntegratedSecurity>true</IntegratedSecurity></ConnectionProperties></RptDataSource>"));
            // The Extension element is read as DataProvider, and IntegratedSecurity is parsed as a
            // boolean.
            Assert.Equal(new object[] { "SQLITE", "Data Source=x.db", true }, new object[] { dataSource.ConnectionProperties.DataProvider, dataSource.ConnectionProperties.ConnectString, dataSource.ConnectionProperties.IntegratedSecurity });
            // Unclosed data source XML throws instead of giving an empty description.
            Assert.Throws<ValidationException>(() => DescribeImpl.DescribeDataSource(Utf8("<RptDataSource>")));
        }
    }
}
