/*
 * Tests the designer service through its client proxy against the shared test controller. The
 * areas covered are login and logout, uploading reports in versions, renaming them and setting
 * their permissions, cache policies, bug reports sent by mail, and looking up the distinct values
 * of a model attribute. The constructor starts a service host for each test. Each test logs in for
 * the token that every later call takes. Calls that store or run items sit inside a Licensed
 * scope, closed by its using block. Failures come back in each result's Error field, which the
 * tests check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.ReportServices.Contracts.Feedback;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Servicing;
using QuaveRen.Tests.Core;
using QuaveRen.Server.Documents;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Tests.Controller;
using QuaveRen.Tests.Storage;
using Xunit;

namespace QuaveRen.Tests.ReportServices
{
    /// <summary>
    /// The designer service's jobs (DesignerService.svc), called over WCF as the web designer and
    /// the client sites' proxies call it, against the test controller and its store.
    /// </summary>
    [Collection("Controller")]
    public class DesignerServiceJobs
    {
        private readonly ControllerFixture _controller;
        private readonly ServicesHost _services;

        /// <summary>
        /// xUnit passes in the shared controller fixture; a new service host is started on it for
        /// each test instance.
        /// </summary>
        public DesignerServiceJobs(ControllerFixture controller)
        {
            _controller = controller;
            _services = ServicesHost.Start(controller);
        }

        [Fact]
        public void LoginChecksAndLogoutTheToken()
        {
            var designer = _services.Designer();
            // A wrong password gives a null or empty token, not an exception.
            Assert.True(string.IsNullOrEmpty(designer.Login(ServicesHost.Admin, "wrong", null, false)));

            var token = designer.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            Assert.True(designer.IsLoggedIn(token));
            var capabilities = designer.GetUserCapabilities(token);
            Assert.True(capabilities.IsAuthenticated);
            Assert.True(capabilities.Capabilities.HasAdminPrivileges);
            Assert.True(capabilities.Capabilities.IsDesignPermitted);
            Assert.Equal(ServicesHost.Admin + "@example.test", capabilities.Capabilities.Email);

            // After Logout the token is unknown: IsLoggedIn is false and capabilities report not
            // authenticated instead of failing.
            designer.Logout(token);
            Assert.False(designer.IsLoggedIn(token));
            Assert.False(designer.GetUserCapabilities(token).IsAuthenticated);
        }

        [Fact]
        public void ItemsAreListedUploadedInVersionsAndDownloaded()
        {
            var designer = _services.Designer();
            var token = designer.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            // Licensing holds only inside this using block, which covers the upload and every call
            // after it.
            using (ServicesHost.Licensed(_controller))
            {
                var uploaded = designer.UploadItem(token, StorageType.Report, new ReportDescription { Name = "Designer items", LastChangeComment = "first" }, Files.Report);
                Assert.Null(uploaded.Error);
                var report = (ReportDescription)uploaded.ItemDescriptions.Single();
                // The report type and IsParametrized are read from the uploaded content.
                Assert.Equal(ReportType.PageReport, report.ReportType);
                Assert.True(report.IsParametrized);

                // Uploading again with the same Id adds a version; the width change from 6.5in to
                // 7in tells the two versions apart.
                var second = designer.UploadItem(token, StorageType.Report, new ReportDescription { Id = report.Id, Name = report.Name, LastChangeComment = "second" }, Files.Report.Replace("6.5in", "7in"));
                Assert.Equal(report.Id, second.ItemDescriptions.Single().Id);

                var list = designer.GetList(token, StorageType.Report, null);
                Assert.True(list.IsAuthenticated);
                Assert.Contains(list.ItemDescriptions, x => x.Id == report.Id && x.Name == "Designer items");
                // A version filter on the report id lists that report's versions, first upload
                // first, each with its change comment.
                var versions = designer.GetList(token, StorageType.Report, new ReportVersionFilter { ReportId = report.Id }).ItemDescriptions.Cast<ReportVersionDescription>().ToArray();
                Assert.Equal(new[] { "first", "second" }, versions.Select(x => x.Comment));

                // Data comes back in the order of the ids asked for: the report id gives the
                // latest version (7in), and the first version's id gives 6.5in.
                var downloaded = designer.DownloadItem(token, StorageType.Report, new[] { report.Id, versions[0].Id });
                Assert.Contains("7in", downloaded.Data[0]);
                Assert.Contains("6.5in", downloaded.Data[1]);

                // The one parameter is Year, typed Integer, read from the stored report.
                var parameters = designer.GetParameterList(token, report.Id).Parameters;
                Assert.Equal("Year", parameters.Single().Name);
                Assert.Equal("Integer", parameters.Single().DataType);
            }
        }
    
        [Fact]
        public void DescriptionsAndPermissionsAreReadAndSet()
        {
            var designer = _services.Designer();
            var token = designer.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            // A second, non-admin user shows what the permissions let others see and do.
            var userToken = designer.Login(ServicesHost.User, ServicesHost.UserPassword, null, false);
            using (ServicesHost.Licensed(_controller))
            {
                var report = (ReportDescription)designer.UploadItem(token, StorageType.Report, new ReportDescription { Name = "Designer described" }, Files.Report).ItemDescriptions.Single();

                report.Name = "Designer renamed";
                report.Description = "Sales by year";
                // SetDescription takes the whole description, so both the name and the text change
                // in one call.
                Assert.Null(designer.SetDescription(token, report).Error);
                var listed = (ReportDescription)designer.GetList(token, StorageType.Report, null).ItemDescriptions.Single(x => x.Id == report.Id);
                Assert.Equal("Designer renamed", listed.Name);
                Assert.Equal("Sales by year", listed.Description);

                var permissions = designer.GetResourcePermissions(token, StorageType.Report, report.Id);
                Assert.Null(permissions.Error);
                Assert.True(permissions.IsOwner);
                // A new report starts with no Everyone entry, and the other user cannot list it.
                Assert.DoesNotContain(permissions.Permissions, x => x.Role == global::TeslaDb.Common.Role.EveryoneRole);
                Assert.DoesNotContain(designer.GetList(userToken, StorageType.Report, null).ItemDescriptions, x => x.Id == report.Id);

                // The administrators' entry is read-only: a list without it keeps it.
                var set = designer.SetResourcePermissions(token, StorageType.Report, report.Id,
                    new[] { new PermissionRecord { Role = global::TeslaDb.Common.Role.EveryoneRole, Permission = (byte)Server.Security.Permissions.Read } });
                Assert.Null(set.Error);
                // The Everyone entry holds Read, counts the user as a member and can be changed,
                // while the read-only entries are the same as before even though the list sent did
                // not include them.
                var everyone = Assert.Single(set.Permissions, x => x.Role == global::TeslaDb.Common.Role.EveryoneRole);
                Assert.Equal((byte)Server.Security.Permissions.Read, everyone.Permission);
                Assert.True(everyone.IsMember);
                Assert.False(everyone.IsReadOnly);
                Assert.Equal(permissions.Permissions.Where(x => x.IsReadOnly).Select(x => x.Role), set.Permissions.Where(x => x.IsReadOnly).Select(x => x.Role));
                // With Read granted the other user lists the report but is not its owner, and Read
                // does not let them change its description.
                Assert.Contains(designer.GetList(userToken, StorageType.Report, null).ItemDescriptions, x => x.Id == report.Id);
                Assert.False(designer.GetResourcePermissions(userToken, StorageType.Report, report.Id).IsOwner);
                Assert.NotNull(designer.SetDescription(userToken, report).Error);
            }
        }

        [Fact]
        public void PoliciesAreCreatedSavedListedAndDeleted_WithTheirHistory()
        {
            var designer = _services.Designer();
            var token = designer.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            using (ServicesHost.Licensed(_controller))
            {
                var report = designer.UploadItem(token, StorageType.Report, new ReportDescription { Name = "Designer policies" }, Files.Report).ItemDescriptions.Single();

                // A null last argument gives the defaults: a one-hour absolute cache expiration on
                // a page report job, created by the logged-in admin.
                var created = designer.CreatePolicy(token, report.Id, "RS cache", PolicyType.Cache, null);
                Assert.Null(created.Error);
                var policy = Assert.Single(created.Policies);
                Assert.Equal(TimeSpan.FromHours(1), policy.CachePolicy.AbsoluteExpirationAppendage);
                Assert.Equal(ReportType.PageReport, policy.JournalEntry.Job.ReportType);
                Assert.Equal(ServicesHost.Admin, policy.CreatedBy);

                policy.Name = "RS cache renamed";
                // The policy is renamed and its expiration cut to five minutes; GetPolicies must
                // return the saved values.
                policy.CachePolicy.AbsoluteExpirationAppendage = TimeSpan.FromMinutes(5);
                Assert.Null(designer.SavePolicy(token, policy).Error);
                var listed = Assert.Single(designer.GetPolicies(token, report.Id).Policies, x => x.Id == policy.Id);
                Assert.Equal("RS cache renamed", listed.Name);
                Assert.Equal(TimeSpan.FromMinutes(5), listed.CachePolicy.AbsoluteExpirationAppendage);

                // The report has not run, so its history is empty, with no error.
                var history = designer.RetrieveHistory(token, report.Id);
                Assert.Null(history.Error);
                Assert.Empty(history.History);

                // DeletePolicy takes a Guid, while policy ids come back as strings.
                Assert.Null(designer.DeletePolicy(token, report.Id, new Guid(policy.Id)).Error);
                Assert.DoesNotContain(designer.GetPolicies(token, report.Id).Policies, x => x.Id == policy.Id);
            }
        }

        [Fact]
        public void BugReportsAreMailedToTheAdministrators()
        {
            var designer = _services.Designer();
            var token = designer.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            var configuration = _controller.Container.Get<IConfiguration>();
            // The current credentials are kept so the finally block can put them back for the
            // other tests in the collection; a null value is restored as an empty dictionary.
            var previous = configuration.Get(ConfigurationSection.ApplicationCredentials);
            // A local SMTP listener whose port goes into the settings, so the service sends its
            // mail there.
            using (var sink = new SmtpSink())
            {
                configuration.Set(ConfigurationSection.ApplicationCredentials, new Dictionary<string, string>
                {
                    { SmtpService.Settings.Host, "127.0.0.1" }, { SmtpService.Settings.Port, sink.Port.ToString() }, { SmtpService.Settings.From, "admins@example.test" }
                });
                try
                {
                    // The only recipient is the configured From value, not the user's own email,
                    // and the mail carries the title and the stack trace.
                    var result = designer.SubmitReport(token, new BugReport { Title = "RS crash", UserDescription = "It broke.", UserEmail = "me@example.test", StackTrace = "at Designer.Save()" });

                    Assert.Null(result.Error);
                    // Waits up to 20 seconds for the sink to receive the message.
                    var mail = sink.WaitForMessage(TimeSpan.FromSeconds(20));
                    Assert.Equal(new[] { "admins@example.test" }, sink.Recipients);
                    Assert.Contains("RS crash", mail);
                    Assert.Contains("at Designer.Save()", mail);
                }
                finally
                {
                    configuration.Set(ConfigurationSection.ApplicationCredentials, previous ?? new Dictionary<string, string>());
                }
            }
        }

        [Fact]
        public void LookupsGiveTheDistinctValuesOfAModelsAttribute()
        {
            var designer = _services.Designer();
            var token = designer.Login(ServicesHost.Admin, ServicesHost.AdminPassword, null, false);
            // A SQLite file in a temporary folder holding three customers: Oslo twice and Bergen
            // once.
            var database = Path.Combine(CoreTestHelpers.TempDirectory(), "lookup.db");
            using (var connection = (IRelationalDbConnection)DataProviderRegistry.GetFactory("SQLITE").CreateConnection("Data Source=" + database))
            {
                connection.Open();
                foreach (var sql in new[] { "CREATE TABLE rs_customer (id INT PRIMARY KEY, city VARCHAR(20))", "INSERT INTO rs_customer VALUES (1, 'Oslo'), (2, 'Bergen'), (3, 'Oslo')" })
                    using (var command = connection.UnderlayingConnection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
            }
            var model = SemanticModelManager.Generate(DataSourceViewManager.GenerateDataSourceView(
                new RelationalDataSource("DataSource", "SQLITE", "Data Source=" + database), null, update: true, loadRelations: true, unitNames: new[] { "rs_customer" }), null);
            var text = new MemoryStream();
            new SemanticModelDefinition(model).Save(text);
            var entity = model.Entities.Single();
            var query = new SemanticQuery();
            var hierarchy = new Hierarchy { BaseEntity = entity };
            // The query groups on the City attribute of this in-memory model and is written as XML
            // without a declaration.
            hierarchy.Groupings.Add(new Grouping("City", new Expression("City", new AttributeReferenceNode(entity.Attributes.Single(x => x.Name == "City")))));
            query.Hierarchies.Add(hierarchy);
            var queryText = new StringBuilder();
            using (var writer = XmlWriter.Create(queryText, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new SemanticQuerySerializationManager().Write(query, writer);

            using (ServicesHost.Licensed(_controller))
            {
                // Uploaded as an Smdl item; DoLookup below names the model by the id of this
                // in-memory model.
                Assert.Null(designer.UploadItem(token, StorageType.Smdl, new SemanticModelDescription { Name = "RS lookups" }, Encoding.UTF8.GetString(text.ToArray())).Error);

                var lookup = designer.DoLookup(token, model.Id.ToString(), queryText.ToString());

                Assert.Null(lookup.Error);
                // Oslo and Bergen, each once, so there are two records, in the order asserted.
                Assert.Equal(2, lookup.Data.RecordCount);
                var field = lookup.Data.Fields.Single();
                Assert.Equal("City", field.Name);
                Assert.Equal(new object[] { "Oslo", "Bergen" }, field.Values.ToArray());
                // An unknown model id is reported in the result's Error, not thrown.
                Assert.NotNull(designer.DoLookup(token, Guid.NewGuid().ToString(), queryText.ToString()).Error);
            }
        }
    }
}
