/*
 * Adds query handling on top of the data source base. QueryProperties turns a task's JSON query
 * and JSON parameter array into a Query with its parameters attached, and resolves the named data
 * source into connection properties. ExecuteQueryImpl runs that query through a disposable data
 * source helper and returns a table whose cells are all reduced to strings or null. It wraps
 * failures other than ReportException in a WCF fault.
 */
using System;
using System.Linq;
using SR = QuaveRen.Server.Runner.Resources.SR;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using Newtonsoft.Json;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.Extensibility.Data;
using System.ServiceModel;
using GrapeCity.BI.Data.DataProviders;
using DataSource = QuaveRen.Server.Documents.DataSource;
using ConnectionProperties = GrapeCity.QuaveRen.PageReportModel.ConnectionProperties;
using DataParameter = GrapeCity.BI.Data.DataProviders.DataParameter;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal abstract class BaseQueryExecutor<TTask> : BaseDataSourceExecutor<TTask>
        where TTask : ITaskDefinition
    {
        /// <summary>
        /// Built once per call. Its constructor throws ArgumentException for bad JSON or for a
        /// query that lacks a data source name or command text, and DocumentNotFoundException when
        /// the named data source is not stored.
        /// </summary>
        protected class QueryProperties
        {
            public Query Query { get; private set; }
            public DataParameter[] Parameters { get; private set; }
            public ConnectionProperties ConnectionProperties { get; private set; }

            public QueryProperties(DataSetQueryTask task, BaseQueryExecutor<TTask> executor)
            {
                Query = ParseQuery(task.Query);
                this.Parameters = ParseParameters(task.Parameters);
                // Each parameter is copied into the query as a name plus a string value; a null
                // value stays null, and e.g. a value of 5 becomes "5".
                foreach (var parameter in Parameters)
                {
                    Query.QueryParameters.Add(
                        new QueryParameter
                        {
                            Name = parameter.ParameterName,
                            Value = (parameter.Value == null ? null : parameter.Value.ToString())
                        });
                }
                // The data source is looked up by the name inside the query, not by an id on the
                // task.
                var dataSource = executor.GetDataSourceByName(Query.DataSourceName);
                ConnectionProperties = ConvertConnectionProperties(dataSource.ConnectionProperties);
            }

            private static Query ParseQuery(string query)
            {
                Query dataQuery;
                try
                {
                    dataQuery = JsonConvert.DeserializeObject<Query>(query);
                }
                catch (JsonSerializationException ex)
                {
                    throw new ArgumentException(ex.Message, nameof(query));
                }
                // Blank or whitespace-only names and command text are rejected before any
                // connection is opened.
                if (string.IsNullOrWhiteSpace(dataQuery.DataSourceName))
                {
                    throw new ArgumentException(SR.DataSetQueryExecutor_DataSourceEmpty, nameof(query));
                }
                if (string.IsNullOrWhiteSpace(dataQuery.CommandText))
                {
                    throw new ArgumentException(SR.DataSetQueryExecutor_CommandTextEmpty, nameof(query));
                }
                return dataQuery;
            }

            private static DataParameter[] ParseParameters(string parameters)
            {
                // Blank parameter text means no parameters.
                if (string.IsNullOrWhiteSpace(parameters))
                    return new DataParameter[0];
                try
                {
                    return JsonConvert.DeserializeObject<DataParameter[]>(parameters);
                }
                catch (JsonSerializationException ex)
                {
                    throw new ArgumentException(ex.Message, nameof(parameters));
                }
            }
        }

        protected DataTable ExecuteQueryImpl(DataSetQueryTask task)
        {
            var properties = new QueryProperties(task, this);
            // Only ExecuteDataSetQueryTask carries a row limit. Any other query task gets limit 0
            // and SingleRow, while an execute task with Limit 100 asks for SingleResult with 100
            // passed as the limit.
            var countTask = task as ExecuteDataSetQueryTask;
            var limit = countTask?.Limit ?? 0;
            var behavior = countTask == null ? CommandBehavior.SingleRow : CommandBehavior.SingleResult;
            try
            {
                DataTable table;
                // The helper and its report are disposed before the table is rebuilt.
                using (var dataHelper = GetDataSourceHelper(task.UserContext))
                {
                    table = dataHelper.ExecuteQuery(
                        properties.ConnectionProperties,
                        properties.Query,
                        task.UserName,
                        task.Password,
                        behavior,
                        limit,
                        false);
                }
                // Rebuilds the table with the same columns, passing each row's values through
                // ConvertValueToString.
                return new DataTable(table.Columns, table.Rows.Select(
                    row => new
                    {
                        row,
                        vals = row.Values
                        .Select(ConvertValueToString)
                    })
                    .Select(a => new DataRow(a.vals.ToArray())));

            }
            catch (GrapeCity.QuaveRen.ReportException e)
            {
                // ReportException goes to the caller as is; everything else is wrapped in
                // FaultException<ExceptionDetail> for the service boundary.
                throw e;
            }
            catch (Exception ex)
            {
                throw new FaultException<System.ServiceModel.ExceptionDetail>(new System.ServiceModel.ExceptionDetail(ex));
            }
        }

        /// <summary>
        /// Null and DBNull become null. For values whose TypeCode is Object, arrays become null and
        /// anything else becomes its type name, so a Guid gives "Guid". Numbers, dates, strings and
        /// the like are formatted with the current culture, so 1.5 may come out as "1,5".
        /// </summary>
        private static object ConvertValueToString(object value)
        {
            if (value == null) return null;
            var code = Type.GetTypeCode(value.GetType());
            switch (code)
            {
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    return null;
                case TypeCode.Object:
                    return (value is Array) ? null : value.GetType().Name;
                default:
                    return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
            }
        }
    }
}
