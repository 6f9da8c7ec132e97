/*
 * Checks that every task definition type survives the conversions the server applies: to a
 * property dictionary and back, to stored bytes and back through FromData, and to an accession
 * key. AllTasks supplies one populated instance of each type, with the same allowed agent added by
 * WithAgent, and the theory runs over all of them. The remaining tests cover the render task's
 * fields, how accession keys depend on task fields, null results for unknown types, the older
 * parameter format with dynamic dates, and key parsing for reports, models and documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;
using Xunit;

namespace QuaveRen.Tests.Core
{
    /// <summary>
    /// Task definitions as the controller, the runner and the WCF contracts pass them on: to
    /// properties and back, to stored data and back, and to accession keys.
    /// </summary>
    public class TaskDefinitionTests
    {
        /// <summary>
        /// A fixed agent id lets a round-tripped task be compared against a known one-element list.
        /// </summary>
        private static readonly Guid Agent = Guid.Parse("0c7c1a55-3c5e-4a3f-9d54-8fd1d0c0a001");

        /// <summary>
        /// Returns the same task so it can be used inline in the yield statements.
        /// </summary>
        private static T WithAgent<T>(T task) where T : ITaskDefinition
        {
            task.AllowedAgents.Add(Agent);
            return task;
        }

        public static IEnumerable<object[]> AllTasks()
        {
            // The name and role values contain ; and , so the round trip shows that separators
            // inside values come back intact.
            var render = new RenderReportTask
            {
                ReportId = "5f1a", ReportType = ReportEngineType.Stryker, UrlTemplate = "http://127.0.0.1/{0}", Name = "Sales; Q1",
                Extension = "PDF", ExtensionSettings = new Dictionary<string, string> { { "Page", "1" } },
                ImpersonateRoles = new[] { "Sales, EU", "Everyone" }, FromSchedule = true, PreviewPages = 3, IsReportPersistent = true,
                UserContext = "ctx", TenantCode = "t1"
            };
            render.Parameters.Add(new ReportParameter("Region", ReportParameterDomain.Values, new[] { "EU", "US" }));
            var print = new PrintReportTask { ReportId = "7", Name = "Print", PrinterOptions = new PrintingOptions { PrinterId = "P1", Color = true } };
            yield return new object[] { WithAgent(render) };
            yield return new object[] { WithAgent(print) };
            yield return new object[] { WithAgent(new SnapshotReportTask { ReportId = "8", ReportType = ReportEngineType.QuaveRen }) };
            yield return new object[] { WithAgent(new PopulateParametersTask { ReportId = "9", UserContext = "u", IsReportPersistent = true }) };
            yield return new object[] { WithAgent(new ExportDocumentTask { Name = "E", ReportId = "1", DocumentId = "d", Extension = "XLS", InteractiveActions = new[] { "a", "b" } }) };
            yield return new object[] { WithAgent(new GenerateModelTask { Name = "M", Provider = "SQLITE", ConnectionString = "Data Source=x", CommandTimeout = 30, FindRelations = false }) };
            yield return new object[] { WithAgent(new TestConnectionTask { DataProvider = "POSTGRESQL", ConnectionString = "Host=127.0.0.1", IntegratedSecurity = true }) };
            yield return new object[] { WithAgent(new ExecuteDataSetQueryTask { Query = "select 1", Parameters = "[]", UserName = "u", Password = "p", Limit = 1000 }) };
            yield return new object[] { WithAgent(new GetDataSetQuerySchemaTask { Query = "select 2" }) };
            yield return new object[] { WithAgent(new ValidateDataSetQueryTask { Query = "select 3" }) };
            yield return new object[] { WithAgent(new StoredProcedureParametersTask { Query = "sp" }) };
            yield return new object[] { WithAgent(new GetDataSourceSchemaTask { DataSourceId = "ds", UserName = "u" }) };
            yield return new object[] { WithAgent(new GetPrinterOptionsTask { PrinterName = "P1" }) };
            yield return new object[] { WithAgent(new DataSnapshotTask { ReportId = "r", DataDefinition = "<d/>", DataParameters = "p" }) };
            yield return new object[] { WithAgent(new DataSnapshotSortTask { ReportId = "r", DocumentId = "d", SortState = "s" }) };
            yield return new object[] { WithAgent(new LayoutDocumentTask { Name = "L", DocumentId = "d", ToggleHistory = new uint[] { 1, 2 } }) };
            yield return new object[] { WithAgent(new AuditDatabaseCleanupTask()) };
        }

        [Theory]
        [MemberData(nameof(AllTasks))]
        public void EachTaskTurnsIntoPropertiesAndDataAndBack(ITaskDefinition task)
        {
            // The property dictionaries are compared by content, so any field lost or changed on
            // the way back shows up as a mismatch. The concrete type must also be restored, not
            // just a base type.
            var properties = task.GetProperties();
            var fromProperties = properties.FromProperties();
            Assert.IsType(task.GetType(), fromProperties);
            Assert.Equal(properties, fromProperties.GetProperties());
            // The allowed agents travel in the properties as well.
            Assert.Equal(new[] { Agent }, fromProperties.AllowedAgents);

            // The stored form is read back the way the controller's journal does it.
            var fromData = TaskDefinitionExtensions.FromData("accession", task.GetData());
            Assert.IsType(task.GetType(), fromData);
            Assert.Equal(properties, fromData.GetProperties());
            // Only a non-empty key is checked here, since query-like tasks get a new key on every
            // call.
            Assert.False(string.IsNullOrEmpty(task.GetAccession()));
        }

        [Fact]
        public void RenderTaskKeepsItsRenderFieldsAndParameters()
        {
            // The first item is the render task, because AllTasks yields it first.
            var render = (RenderReportTask)AllTasks().First()[0];
            // An empty accession is enough to read the stored data back.
            var copy = (RenderReportTask)TaskDefinitionExtensions.FromData(string.Empty, render.GetData());

            Assert.Equal("Sales; Q1", copy.Name);
            Assert.Equal("PDF", copy.Extension);
            Assert.Equal("1", copy.ExtensionSettings["Page"]);
            Assert.Equal(new[] { "Sales, EU", "Everyone" }, copy.ImpersonateRoles);
            Assert.True(copy.FromSchedule);
            Assert.Equal(3, copy.PreviewPages);
            Assert.Equal(ReportEngineType.Stryker, copy.ReportType);
            Assert.Equal("t1", copy.TenantCode);
            var parameter = Assert.Single(copy.Parameters);
            Assert.Equal("Region", parameter.Name);
            Assert.Equal(new[] { "EU", "US" }, parameter.Values);
        }

        [Fact]
        public void AccessionKeysFollowTheTaskFields()
        {
            // Export, layout and sort keys depend on the task's fields only (not on the URL template
            // or the agents); query-like tasks get a fresh key every time.
            Func<string, ExportDocumentTask> export = ext => new ExportDocumentTask { ReportId = "1", DocumentId = "d", Extension = ext };
            var first = export("PDF");
            var second = export("PDF");
            second.UrlTemplate = "http://127.0.0.1/other";
            second.AllowedAgents.Add(Agent);
            // A different URL template and an extra agent still give the same key.
            Assert.Equal(first.GetAccession(), second.GetAccession());
            // The extension is part of the key, so PDF and XLS differ.
            Assert.NotEqual(first.GetAccession(), export("XLS").GetAccession());

            var query = new ExecuteDataSetQueryTask { Query = "select 1" };
            // The same instance gives a different key on each call.
            Assert.NotEqual(query.GetAccession(), query.GetAccession());
        }

        [Fact]
        public void UnknownOrMissingTaskTypesGiveNoTask()
        {
            // A dictionary with no TaskType, or with a type name that matches no task, gives null,
            // and so does empty data. A task type the conversion does not know throws
            // NotSupportedException instead.
            Assert.Null(new Dictionary<string, string> { { "ReportId", "1" } }.FromProperties());
            Assert.Null(new Dictionary<string, string> { { "TaskType", "NoSuchTask" } }.FromProperties());
            Assert.Null(TaskDefinitionExtensions.FromData(string.Empty, new byte[0]));
            Assert.Throws<NotSupportedException>(() => new OtherTask().GetProperties());
        }

        [Fact]
        public void ParametersWrittenByOlderClientsAreRead()
        {
            // Older clients name the fields _name, _domain and _values.
            var properties = new Dictionary<string, string>
            {
                { "TaskType", "RenderReport" },
                { "ReportId", "1" },
                { "Parameters", "[{\"_name\":\"A%2BB\",\"_domain\":2,\"_values\":[\"@d_b\"]}]" }
            };
            // The name is percent-decoded, so A%2BB reads back as A+B.
            var parameter = Assert.Single(((RenderReportTask)properties.FromProperties()).Parameters);
            Assert.Equal("A+B", parameter.Name);
            Assert.Equal(ReportParameterDomain.Dynamic, parameter.Domain);
            Assert.Equal(new[] { "@d_b" }, parameter.Values);

            // Dynamic values shift by months and quarters across more than one year boundary.
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // Five months before March 2020 is October 2019, and with the Day domain the result is
            // the first day of that month.
            Assert.Equal(new DateTime(2019, 10, 1), DynamicDateEvaluator.Evaluate("@-5m", new DateTime(2020, 3, 10), DateDomain.Day, culture));
            // February 2020 is in the first quarter, two quarters earlier is the third quarter of
            // 2019, and that quarter starts on 1 July.
            Assert.Equal(new DateTime(2019, 7, 1), DynamicDateEvaluator.Evaluate("@-2q", new DateTime(2020, 2, 10), DateDomain.Day, culture));
        }

        [Fact]
        public void KeysParseIdsVersionsAndUsers()
        {
            var id = "5f1a2b3c4d5e6f7a8b9c0d1e";
            // A version can follow the id after a slash or a dot, and with no suffix the version
            // is null. A non-numeric version or a second version part throws FormatException.
            Assert.Equal(3, KeyFor.Report(id + "/3").Version);
            Assert.Equal(3, KeyFor.Report(id + ".3").Version);
            Assert.Null(KeyFor.Report(id).Version);
            Assert.Throws<FormatException>(() => KeyFor.Report(id + "/x"));
            Assert.Throws<FormatException>(() => KeyFor.Report(id + "/1/2"));

            var guid = Guid.NewGuid().ToString();
            // Draft keys carry a user name after the question mark, while model keys carry a
            // numeric version there.
            var draft = KeyFor.ModelDraft(guid + "?anna");
            Assert.Equal(guid, draft.Id);
            Assert.Equal("anna", draft.Name);
            Assert.Equal(7, KeyFor.Model(guid + "?7").Version);
            Assert.Throws<FormatException>(() => KeyFor.Model(guid + "?v"));
            // The part before the question mark in a temp document key must parse as a GUID.
            Assert.Throws<FormatException>(() => KeyFor.TempDocument("not-a-guid?anna"));
            // An empty key throws ArgumentNullException, not FormatException.
            Assert.Throws<ArgumentNullException>(() => KeyFor.Model(string.Empty));
        }

        /// <summary>
        /// A task type the conversions do not know, used to show that GetProperties rejects it.
        /// </summary>
        private sealed class OtherTask : ITaskDefinition
        {
            public ICollection<Guid> AllowedAgents { get; } = new List<Guid>();
        }
    }
}
