/*
 * Writes audit records to a database on a thread-pool thread, so the caller never waits for the
 * insert. The public Log drops records with no Id, reads the audit configuration, and queues the
 * private Log with the record and the configuration. On the worker, PrepareData turns the
 * operation context into a column-to-value map. GetTableName picks the table from the context's
 * type, and InsertData writes one row. InsertSemanticInfo then adds one row per semantic
 * attribute, joined to that row by RequestID. Any exception on the worker is swallowed, so audit
 * failures never reach the audited operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents the auditing service.
    /// </summary>
    [Serializable]
    public sealed class AuditingService : IAuditingService
    {
        /// <summary>
        /// Request info data table name.
        /// </summary>
        private const string RequestInfoTableName = "RequestInfo";

        /// <summary>
        /// Operation info data table name.
        /// </summary>
        private const string OperationInfoTableName = "OperationInfo";

        /// <summary>
        /// Service record data table name.
        /// </summary>
        private const string ServiceRecordTableName = "ServiceRecord";

        /// <summary>
        /// The configuration service.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditingService"/> class.
        /// </summary>
        /// <param name="configuration">The configuration service.</param>
        public AuditingService(IConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            _configuration = configuration;
        }

        /// <summary>
        /// Logs the specified audit record.
        /// </summary>
        /// <param name="auditRecord">The audit record.</param>
        public void Log(AuditRecord auditRecord)
        {
            // Records with a null or empty Id are discarded before the configuration is even read.
            if (string.IsNullOrEmpty(auditRecord.Id))
            {
                return;
            }

            // The configuration is rebuilt on each call, so a changed IsTurnedOn setting applies
            // to the next record.
            var config = new AuditConfiguration(_configuration);
            if (!config.IsTurnedOn)
            {
                return;
            }

            // QueueUserWorkItem passes only one state object, so the record and configuration
            // travel together in an anonymous object. The method group binds to the private
            // Log(object) overload, the one that matches WaitCallback.
            ThreadPool.QueueUserWorkItem(Log, new { AuditRecord = auditRecord, Config = config });
        }

        private void Log(object logData)
        {
            // Don't break an operation if logging fails for any reason.
            try
            {
                // The anonymous type cannot be named here, so its members are read through
                // dynamic.
                var auditRecord = (AuditRecord)((dynamic)logData).AuditRecord;
                var config = (AuditConfiguration)((dynamic)logData).Config;

                // Without both a provider and a connection string there is nowhere to write, and
                // the record is dropped silently.
                if (string.IsNullOrEmpty(config.DataProvider) || string.IsNullOrEmpty(config.ConnectionString))
                {
                    return;
                }

                var connectionFactory = new DbConnectionFactory();
                var connection = connectionFactory.Create(config.ConnectionString, config.DataProvider);
                using (connection)
                {
                    connection.Open();

                    var data = PrepareData(auditRecord);
                    var tableName = GetTableName(auditRecord.OperationContext);
                    var sp = connectionFactory.CreateSyntaxProvider(
                                !string.IsNullOrEmpty(config.DataProvider) ?
                                    config.DataProvider : DbConnectionFactory.ParseProvider(config.ConnectionString));
                    // Date is local server time. PrepareData never produces Date or RequestID
                    // keys, so these Add calls cannot hit a duplicate key.
                    data.Add("Date", DateTime.Now);
                    data.Add("RequestID", auditRecord.Id);
                    InsertData(connection, data, tableName, sp);
                    InsertSemanticInfo(connection, sp, auditRecord);

                    connection.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The keys become column names verbatim. A null context returns an empty map, but the
        /// following GetTableName call then throws, so no row is written.
        /// </summary>
        private static IDictionary<string, object> PrepareData(AuditRecord auditRecord)
        {
            var result = new Dictionary<string, object>();
            var auditOperationContext = auditRecord.OperationContext;
            if (auditOperationContext == null)
            {
                return result;
            }

            // Enum values are stored as their names, not their numbers.
            result.Add("ActionType", auditOperationContext.ActionType.ToString());
            // Null or empty strings are left out of the map, so the column is omitted from the
            // INSERT rather than set to an empty string.
            result.AddIfNotEmpty("Details", auditOperationContext.Details);

            var requestOperationContext = auditOperationContext as RequestOperationContext;
            if (requestOperationContext != null)
            {
                result.Add("RequestSource", requestOperationContext.RequestSource.ToString());
                result.AddIfNotEmpty("Link", requestOperationContext.Link);
                result.AddIfNotEmpty("User", requestOperationContext.User);
                result.AddIfNotEmpty("Email", requestOperationContext.Email);
                result.AddIfNotEmpty("ClientIP", requestOperationContext.ClientIp);
                result.AddIfNotEmpty("ServerIP", requestOperationContext.ServerIp);
                result.AddIfNotEmpty("UserContext", requestOperationContext.UserContext);
            }

            // The three context classes derive separately from AuditOperationContext, so at most
            // one of these branches runs. Keys such as RequestSource and User are therefore never
            // added twice.
            var serviceOperationContext = auditOperationContext as ServiceOperationContext;
            if (serviceOperationContext != null)
            {
                result.Add("RequestSource", serviceOperationContext.RequestSource.ToString());
                result.AddIfNotEmpty("User", serviceOperationContext.User);
            }

            var userOperationContext = auditOperationContext as UserOperationContext;
            if (userOperationContext != null)
            {
                if (userOperationContext.OperationInfo != null)
                {
                    var reportOperationInfo = userOperationContext.OperationInfo as ReportOperationInfo;
                    if (reportOperationInfo != null)
                    {
                        result.AddIfNotEmpty("Parameters", reportOperationInfo.Parameters);
                        // Rendering and printing infos are sibling subclasses of
                        // ReportOperationInfo, so RenderingFormat comes from at most one of them.
                        var renderingOperationInfo = reportOperationInfo as RenderingOperationInfo;
                        if (renderingOperationInfo != null)
                        {
                            result.AddIfNotEmpty("RenderingFormat", renderingOperationInfo.RenderingFormat);
                        }

                        var printingOperationInfo = reportOperationInfo as PrintingOperationInfo;
                        if (printingOperationInfo != null)
                        {
                            result.AddIfNotEmpty("RenderingFormat", printingOperationInfo.RenderingFormat);
                            // Details already taken from the context are kept; the printing info
                            // Details are stored only when the context carried none.
                            if (!result.ContainsKey("Details"))
                            {
                                result.AddIfNotEmpty("Details", printingOperationInfo.Details);
                            }
                        }
                    }
                }

                if (userOperationContext.ResourceInfo != null)
                {
                    // ResourceType is always written when ResourceInfo exists; the report and
                    // model subclasses set it in their constructors.
                    result.Add("ResourceType", userOperationContext.ResourceInfo.ResourceType.ToString());
                    result.AddIfNotEmpty("ResourceID", userOperationContext.ResourceInfo.ResourceId);
                    result.AddIfNotEmpty("ResourceName", userOperationContext.ResourceInfo.ResourceName);

                    // Report and model resource infos are siblings, so ModelVersion is added at
                    // most once. For a report, the model columns come from its RelatedModel.
                    var reportResourceInfo = userOperationContext.ResourceInfo as ReportResourceInfo;
                    if (reportResourceInfo != null && reportResourceInfo.RelatedModel != null)
                    {
                        result.AddIfNotEmpty("ModelVersion", reportResourceInfo.RelatedModel.ModelVersion);
                        result.AddIfNotEmpty("ModelID", reportResourceInfo.RelatedModel.ResourceId);
                        result.AddIfNotEmpty("ModelName", reportResourceInfo.RelatedModel.ResourceName);
                    }

                    var modelResourceInfo = userOperationContext.ResourceInfo as ModelResourceInfo;
                    if (modelResourceInfo != null)
                    {
                        result.AddIfNotEmpty("ModelVersion", modelResourceInfo.ModelVersion);
                    }
                }
            }

            return result;
        }

        private static void InsertData(IDbConnection connection, IDictionary<string, object> data, string tableName, SyntaxProvider sp)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
                  GetDbName(sp, tableName),
                  CommaSeparated(data.Keys.Select(key => GetDbName(sp, key))),
                  CommaSeparated(data.Keys.Select(key => GetParamName(sp, key))));
                foreach (var pair in data)
                {
                    // The parameter name is built by the same GetParamName call as the
                    // placeholder, so each one binds to its column.
                    AddParameter(command, GetParamName(sp, pair.Key), pair.Value);
                }

                // The reader is opened and disposed at once; this runs the insert and reads
                // nothing back.
                using (command.ExecuteReader()) { }
            }
        }

        /// <summary>
        /// Only a UserOperationContext whose OperationInfo is a ReportOperationInfo has attributes.
        /// That includes the rendering and printing subclasses. A null collection is skipped, and
        /// an empty one inserts nothing.
        /// </summary>
        private static void InsertSemanticInfo(IDbConnection connection, SyntaxProvider sp, AuditRecord auditRecord)
        {
            var userOperationContext = auditRecord.OperationContext as UserOperationContext;
            if (userOperationContext == null)
            {
                return;
            }

            var reportOperationInfo = userOperationContext.OperationInfo as ReportOperationInfo;
            if (reportOperationInfo == null || reportOperationInfo.SemanticAttributes == null)
            {
                return;
            }

            foreach (var attribute in reportOperationInfo.SemanticAttributes)
            {
                // Each attribute row carries only RequestID, Name and EntityName; it gets no Date
                // column.
                var data = new Dictionary<string, object> { { "RequestID", auditRecord.Id } };
                data.AddIfNotEmpty("Name", attribute.Name);
                data.AddIfNotEmpty("EntityName", attribute.EntityName);

                InsertData(connection, data, "SemanticAttribute", sp);
            }
        }

        /// <summary>
        /// A null or unrecognised context throws NotSupportedException. On the worker this lands in
        /// the empty catch, so such records are never stored.
        /// </summary>
        private static string GetTableName(AuditOperationContext operationContext)
        {
            if (operationContext is RequestOperationContext)
            {
                return RequestInfoTableName;
            }

            if (operationContext is UserOperationContext)
            {
                return OperationInfoTableName;
            }

            if (operationContext is ServiceOperationContext)
            {
                return ServiceRecordTableName;
            }

            throw new NotSupportedException("operationContext");
        }

        private static string GetDbName(SyntaxProvider sp, string identifier)
        {
            return string.Format(sp.DelimitedIdentifierFormat, identifier);
        }

        private static string GetParamName(SyntaxProvider sp, string parameterName)
        {
            // The suffix is appended after formatting: with "@{0}", key User becomes "@User_P".
            return string.Format(sp.ParameterReferenceFormat, parameterName) + "_P";
        }

        private static string CommaSeparated(IEnumerable<string> source)
        {
            // Aggregate without a seed throws on an empty sequence. Every map passed in already
            // holds RequestID, so at least one key is always present.
            return source.Aggregate((curr, next) => curr + ", " + next);
        }

        private static void AddParameter(IDbCommand command, string name, object value)
        {
            var param = command.CreateParameter();
            param.Name = name;
            param.Value = value;
            command.Parameters.Add(param);
        }
    }
}
