// Stand-in for the report engine (not the engine): a page report (its definition, loaded from
// the RDL-like XML), the data source helper used by the data set tasks, and the engine errors.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Expressions.Remote;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.Extensibility.Data.SchemaModel;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using BiData = GrapeCity.BI.Data.DataProviders;

namespace GrapeCity.QuaveRen
{
    public class PageReport : Component
    {
        private PageDocument _document;

        public PageReport()
        {
            ConfigurationProvider = new DefaultConfigurationProvider();
            ResourceLocator = new FileResourceLocator();
        }

        public IConfigurationProvider ConfigurationProvider { get; set; }

        public ResourceLocator ResourceLocator { get; set; }

        public Report Report { get; private set; } = new Report();

        /// <summary>The definition text, kept for snapshots.</summary>
        internal string Definition { get; private set; }

        public PageDocument Document => _document ?? (_document = new PageDocument(this));

        public void Load(TextReader reader)
        {
            var text = reader.ReadToEnd();
            XDocument document;
            try
            {
                document = XDocument.Parse(text);
            }
            catch (XmlException e)
            {
                throw new InvalidReportDefinitionException(e.Message, ReportProcessingError.InvalidDefinition, e);
            }
            var report = Report.FromXml(document);
            var masterName = Xml.Text(document.Root, "MasterReport");
            if (!string.IsNullOrEmpty(masterName))
                AddFromMaster(report, masterName);
            report.Classes.AddRange(Report.Classes);
            Report = report;
            Definition = text;
            _document = null;
        }

        /// <summary>The master report's data sources, data sets and parameters the report does not define itself.</summary>
        private void AddFromMaster(Report report, string masterName)
        {
            var stream = ResourceLocator?.GetResource(new ResourceInfo(masterName))?.Stream
                         ?? throw new MasterReportNotFoundException($"The master report '{masterName}' was not found.");
            Report master;
            using (stream)
                master = Report.FromXml(XDocument.Load(stream));
            report.DataSources.AddRange(master.DataSources.Where(m => report.DataSources.All(d => d.Name != m.Name)).ToList());
            report.DataSets.AddRange(master.DataSets.Where(m => report.DataSets.All(d => d.Name != m.Name)).ToList());
            report.ReportParameters.AddRange(master.ReportParameters.Where(m => report.ReportParameters.All(p => p.Name != m.Name)).ToList());
        }

        /// <summary>Runs the report's data sets into its document.</summary>
        public void Run() => Document.Run();

        /// <summary>A fixed page layout report: the body holds exactly one FixedPage.</summary>
        public bool IsFplReport() => Report.Body.ReportItems.Count == 1 && Report.Body.ReportItems[0] is FixedPage;

        internal DataAccess CreateDataAccess(IEnumerable<BiData.DataProviderInfo> providers = null) =>
            new DataAccess(providers ?? new ReportingConfiguration(ConfigurationProvider).DataProviders, ConnectionContext);

        private IDataSourceConnectionContext ConnectionContext =>
            Site?.GetService(typeof(IDataSourceConnectionContext)) as IDataSourceConnectionContext
            ?? ResourceLocator?.ServiceProvider?.GetService(typeof(IDataSourceConnectionContext)) as IDataSourceConnectionContext;

        /// <summary>The data source's own connection, or that of the shared data source it refers to.</summary>
        internal ConnectionProperties ResolveConnection(DataSource dataSource) => ResolveConnection(dataSource, ResourceLocator);

        internal static ConnectionProperties ResolveConnection(DataSource dataSource, ResourceLocator locator)
        {
            if (dataSource.ConnectionProperties != null || string.IsNullOrEmpty(dataSource.DataSourceReference))
                return dataSource.ConnectionProperties;
            var stream = locator?.GetResource(new ResourceInfo(dataSource.DataSourceReference))?.Stream
                         ?? throw new ReportException($"The shared data source '{dataSource.DataSourceReference}' was not found.");
            using (stream)
                return ConnectionProperties.FromXml(Xml.Child(XDocument.Load(stream).Root, "ConnectionProperties"));
        }

        /// <summary>The instance of a code class, made by the site's instance factory when it has one.</summary>
        internal object CreateCodeInstance(string instanceName)
        {
            var codeClass = Report.Classes.LastOrDefault(c => c.InstanceName == instanceName)
                            ?? throw new ReportException($"The report has no code class instance '{instanceName}'.");
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(codeClass.ClassName, false)).FirstOrDefault(t => t != null)
                       ?? throw new ReportException($"The code class '{codeClass.ClassName}' was not found.");
            var factory = Site?.GetService(typeof(IInstanceFactory)) as IInstanceFactory;
            return factory?.CreateInstance(type) ?? Activator.CreateInstance(type);
        }

        protected override void Dispose(bool disposing)
        {
            _document = null;
            base.Dispose(disposing);
        }
    }

    /// <summary>Tests connections and runs queries of data sources for the report designer's tasks.</summary>
    public class DataSourceHelper
    {
        private readonly PageReport _report;

        public DataSourceHelper(PageReport report)
        {
            _report = report ?? throw new ArgumentNullException(nameof(report));
        }

        public void TestConnection(ConnectionProperties connectionProperties, string userName, string password)
        {
            using (_report.CreateDataAccess().Open(connectionProperties, null, userName, password, out _))
            {
            }
        }

        public BiData.DataTable ExecuteQuery(ConnectionProperties connectionProperties, Query query, string userName, string password,
            BiData.CommandBehavior behavior, int limit, bool schemaOnly)
        {
            var result = _report.CreateDataAccess().Execute(null, connectionProperties, query, null, userName, password,
                schemaOnly ? System.Data.CommandBehavior.SchemaOnly : (System.Data.CommandBehavior)Enum.Parse(typeof(System.Data.CommandBehavior), behavior.ToString()),
                limit);
            return new BiData.DataTable(result.Columns, result.Rows.Select(r => new BiData.DataRow(r)));
        }

        public IEnumerable<DataColumn> GetQuerySchema(ConnectionProperties connectionProperties, Query query, string userName, string password)
        {
            return _report.CreateDataAccess().Execute(null, connectionProperties, query, null, userName, password,
                System.Data.CommandBehavior.SchemaOnly, 0).Columns;
        }

        /// <summary>The tables and columns the connection's "Columns" schema collection lists.</summary>
        public DataSchema GetSchema(ConnectionProperties connectionProperties, string userName, string password)
        {
            var systemSchemas = new[] { "information_schema", "pg_catalog", "mysql", "performance_schema", "sys" };
            using (var connection = _report.CreateDataAccess().Open(connectionProperties, null, userName, password, out _))
            {
                var columns = (connection as DbConnection ?? throw new NotSupportedException("The connection has no schema collections."))
                    .GetSchema("Columns");
                var schema = new DataSchema();
                foreach (System.Data.DataRow row in columns.Rows)
                {
                    var schemaName = columns.Columns.Contains("TABLE_SCHEMA") ? Convert.ToString(row["TABLE_SCHEMA"]) : null;
                    if (systemSchemas.Contains(schemaName, StringComparer.OrdinalIgnoreCase))
                        continue;
                    var tableName = Convert.ToString(row["TABLE_NAME"]);
                    var table = schema.Tables.FirstOrDefault(t => t.Schema == schemaName && t.Name == tableName);
                    if (table == null)
                        schema.Tables.Add(table = new SchemaTable { Schema = schemaName, Name = tableName });
                    table.Columns.Add(new DataColumn(Convert.ToString(row["COLUMN_NAME"]), Convert.ToString(row["DATA_TYPE"])));
                }
                return schema;
            }
        }

        /// <summary>Asks the provider's command builder (its static DeriveParameters) for the procedure's parameters.</summary>
        public IEnumerable<IDataParameter> GetStoredProcedureParameters(ConnectionProperties connectionProperties, Query query,
            string userName, string password)
        {
            using (var connection = _report.CreateDataAccess().Open(connectionProperties, null, userName, password, out var factory))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = query.CommandText;
                command.CommandType = System.Data.CommandType.StoredProcedure;
                var derive = ((factory as BiData.DbDataProviderFactory)?.Factory.CreateCommandBuilder())?.GetType()
                    .GetMethod("DeriveParameters", BindingFlags.Public | BindingFlags.Static, null, new[] { command.GetType() }, null)
                    ?? throw new NotSupportedException($"The data provider '{connectionProperties.DataProvider}' cannot describe stored procedures.");
                try
                {
                    derive.Invoke(null, new object[] { command });
                }
                catch (TargetInvocationException e)
                {
                    throw new DataSourceException(e.InnerException?.Message, e.InnerException);
                }
                return command.Parameters.Cast<System.Data.IDataParameter>()
                    .Select(p => new StoredProcedureParameter(p.ParameterName, p.DbType.ToString(), p.Direction.ToString()))
                    .ToList();
            }
        }

        private sealed class StoredProcedureParameter : IDataParameter
        {
            public StoredProcedureParameter(string name, string dbType, string direction)
            {
                ParameterName = name;
                DbType = dbType;
                Direction = direction;
            }

            public string ParameterName { get; }
            public string DbType { get; }
            public string Direction { get; }
        }
    }

    /// <summary>The data of a data definition's data sets, as a data snapshot holds them.</summary>
    public sealed class ReportDataSnapshot
    {
        public Enterprise.Data.DataEngine.Def.Report ReportDataDefinition { get; set; }
        [Newtonsoft.Json.JsonProperty]
        internal List<DataSetResult> DataSets { get; set; } = new List<DataSetResult>();
    }

    public enum ReportProcessingError
    {
        InvalidDefinition,
        ReportHasNoDataSets
    }

    [Serializable]
    public class ReportException : Exception
    {
        public ReportException(string message) : this(message, (Exception)null)
        {
        }

        public ReportException(string message, Exception innerException) : base(message, innerException)
        {
            ErrorCode = "ReportError";
            ErrorData = new object[0];
        }

        protected ReportException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ErrorCode = info.GetString(nameof(ErrorCode));
            ErrorData = (object[])info.GetValue(nameof(ErrorData), typeof(object[]));
        }

        public string ErrorCode { get; protected set; }

        public object[] ErrorData { get; protected set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ErrorCode), ErrorCode);
            info.AddValue(nameof(ErrorData), ErrorData, typeof(object[]));
        }
    }

    [Serializable]
    public class MasterReportNotFoundException : ReportException
    {
        public MasterReportNotFoundException(string message) : base(message)
        {
        }

        protected MasterReportNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class InvalidReportDefinitionException : ReportException
    {
        public InvalidReportDefinitionException(string message, ReportProcessingError errorCode, Exception innerException = null)
            : base(message, innerException)
        {
            base.ErrorCode = errorCode.ToString();
        }

        protected InvalidReportDefinitionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public new ReportProcessingError ErrorCode => (ReportProcessingError)Enum.Parse(typeof(ReportProcessingError), base.ErrorCode);
    }
}
