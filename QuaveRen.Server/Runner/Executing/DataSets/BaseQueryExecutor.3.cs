/*
 * Runs a data set query against a stored data source and returns its rows with every value
 * converted for output. QueryProperties parses the query JSON and the parameter JSON, then
 * resolves the named data source and its connection properties. ExecuteQueryImpl passes these to
 * the data source helper. An ExecuteDataSetQueryTask fetches data up to its limit, while any other
 * task type asks only for the schema. Data source errors leave the method as
 * FaultException<ExceptionDetail>.
 */
using System;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Implementation;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Tools;
using GrapeCity.BI.Data.DataProviders;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal abstract class BaseQueryExecutor : BaseDataSourceExecutor
    {
        protected DataTable ExecuteQueryImpl(DataSetQueryTask task)
        {
            var info = new QueryProperties(task, this);

            // For tasks that are not ExecuteDataSetQueryTask, the limit is 0 and the behavior is
            // SchemaOnly.
            int limit = (task as ExecuteDataSetQueryTask)?.Limit ?? 0;
            CommandBehavior behavior = (task as ExecuteDataSetQueryTask) == null
                ? CommandBehavior.SchemaOnly
                : CommandBehavior.Default;
            try
            {
                var dataTable = GetDataSourceHelper().ExecuteQuery(info.ConnectionProperties, info.Query, task.UserName,
                    task.Password, info.Parameters, behavior, limit);
                // Each row is rebuilt from its converted values; the original row object in the
                // anonymous type is carried along but not used.
                return new DataTable(dataTable.Columns, dataTable.Rows.Select(
                        row => new
                        {
                            row,
                            vals = (row.Values as object[]).Select(ConvertValueToString)
                        }).Select(a => new DataRow(a.vals.ToArray()))
                );
            }
            catch (DataSourceException ex)
            {
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
            }
        }

        protected static Query ParseQuery(string query)
        {
            Query queryObject;
            // JSON serialization errors become ArgumentException on the query parameter, so
            // callers see a single exception type for bad input.
            try
            {
                queryObject = JsonConvert.DeserializeObject<Query>(query);
            }
            catch (JsonSerializationException ex)
            {
                throw new ArgumentException(ex.Message, nameof(query));
            }
            // Both a null result (for example the JSON text "null") and a blank data source name
            // are rejected here, before the command text is checked.
            if (queryObject == null || string.IsNullOrWhiteSpace(queryObject.DataSourceName))
                throw new ArgumentException(Resources.SR.DataSetQueryExecutor_DataSourceEmpty, nameof(query));
            if (string.IsNullOrWhiteSpace(queryObject.CommandText))
                throw new ArgumentException(Resources.SR.DataSetQueryExecutor_CommandTextEmpty, nameof(query));
            return queryObject;
        }

        protected static DataParameter[] ParseParameters(string parameters)
        {
            // A null, empty or whitespace string yields an empty array, not null.
            if (string.IsNullOrWhiteSpace(parameters))
                return new DataParameter[] { };
            try
            {
                return JsonConvert.DeserializeObject<DataParameter[]>(parameters);
            }
            catch (JsonSerializationException ex)
            {
                throw new ArgumentException(ex.Message, nameof(parameters));
            }
        }

        private static object ConvertValueToString(object value)
        {
            if (value == null)
                return null;

            // Arrays and DBNull become null; other object-typed values become their type name, so
            // a Guid yields "Guid". Primitives, strings and dates go through Convert.ToString, so
            // 3.5 yields "3.5" under the current culture.
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    return null;

                case TypeCode.Object:
                    return value is Array ? null : value.GetType().Name;

                default:
                    return Convert.ToString(value);
            }
        }

        internal class QueryProperties
        {
            public QueryProperties(DataSetQueryTask task, BaseQueryExecutor executor)
            {
                // The query is parsed before the data source lookup because the lookup needs the
                // query's data source name; any exception from parsing or lookup escapes the
                // constructor.
                Query = ParseQuery(task.Query);
                Parameters = ParseParameters(task.Parameters);
                var dataSource = executor.GetDataSourceByName(Query.DataSourceName);
                ConnectionProperties = ConvertConnectionProperties(dataSource.ConnectionProperties);
            }

            public Query Query { get; }
            public DataParameter[] Parameters { get; }
            public ConnectionProperties ConnectionProperties { get; }
        }
    }
}
