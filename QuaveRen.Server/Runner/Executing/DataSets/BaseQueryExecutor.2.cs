/*
 * Shared base for data-set query executors: it parses a task's JSON query and parameters, resolves
 * the stored data source and runs the query through the data source helper. QueryProperties turns
 * the task into a Query with its parameters attached and converts connection properties taken from
 * the stored data source by name. ExecuteQueryImpl runs the query and returns a table in which
 * every cell has been turned into a string or null. Derived executors serialize these results into
 * a cache stream.
 */
using System;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Resources;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.BI.Data.DataProviders;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing.DataSets
{
    internal abstract class BaseQueryExecutor<TTask> : BaseDataSourceExecutor<TTask> where TTask : ITaskDefinition
    {
        protected DataTable ExecuteQueryImpl(DataSetQueryTask task)
        {
            var queryProperties = new QueryProperties(task, this);
            var executeTask = task as ExecuteDataSetQueryTask;
            // Only an ExecuteDataSetQueryTask carries a row limit and a full run; any other
            // DataSetQueryTask is run schema-only with a limit of 0.
            int limit = executeTask == null ? 0 : executeTask.Limit;
            CommandBehavior behavior = executeTask == null ? CommandBehavior.SchemaOnly : CommandBehavior.Default;

            // QueryProperties is built before this try, so an ArgumentException from a bad query
            // or bad parameters reaches the caller without being wrapped as a fault.
            try
            {
                DataTable result;
                using (var helper = GetDataSourceHelper(task.UserContext))
                {
                    result = helper.ExecuteQuery(queryProperties.ConnectionProperties,
                        queryProperties.Query, task.UserName, task.Password, behavior, limit, false);
                }

                // The helper's table is rebuilt with the same columns, and each row's values are
                // mapped through ConvertValueToString so the JSON result holds strings or nulls.
                return new DataTable(result.Columns,
                    result.Rows.Select(
                        row => new
                        {
                            row,
                            vals = ((object[]) row.Values).Select(ConvertValueToString)
                        })
                        .Select(
                            a =>
                                new DataRow(
                                    a
                                        .vals
                                        .ToArray())));
            }
            catch (ReportException ex)
            {
                // These are properly formatted exceptions which contain DSE codes
                // which should go back to the caller
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other failure is sent to the service client as a FaultException carrying the
                // exception's details.
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(ex));
            }
        }

        private static object ConvertValueToString(object value)
        {
            if (value == null)
            {
                return null;
            }

            // Example: 3.5 under a German current culture becomes "3,5", a Guid becomes "Guid" and
            // a byte array becomes null.
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Empty:
                case TypeCode.DBNull:
                    return null;
                case TypeCode.Object:
                    // Arrays such as binary columns are dropped, and any other object is reported
                    // only by its type name, not by its value.
                    if (value is Array) return null;
                    return value.GetType().Name;
                default:
                    // Primitive values, strings and DateTime are formatted with the server's
                    // current culture, so the text depends on that culture.
                    return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Holds a parsed query whose QueryParameters already include the task's parameters, plus
        /// the connection settings of the data source that the query names.
        /// </summary>
        protected class QueryProperties
        {
            public Query Query { get; private set; }
            public DataParameter[] Parameters { get; private set; }
            public ConnectionProperties ConnectionProperties { get; private set; }

            public QueryProperties(DataSetQueryTask task, BaseQueryExecutor<TTask> executor)
            {
                Query = ParseQuery(task.Query);
                Parameters = ParseParameters(task.Parameters);
                foreach (var parameter in Parameters)
                {
                    // Parameter values are stored as their ToString text; a null value stays null.
                    Query.QueryParameters.Add(new QueryParameter()
                    {
                        Name = parameter.ParameterName,
                        Value = parameter.Value == null
                                    ? null
                                    : parameter.Value.ToString()
                    });
                }
                // read connection properties from the stored data source
                var dataSource = executor.GetDataSourceByName(Query.DataSourceName);
                // The data source is looked up by the name given inside the query JSON, not by
                // anything else on the task.
                ConnectionProperties = ConvertConnectionProperties(dataSource.ConnectionProperties);
            }

            private static Query ParseQuery(string query)
            {
                Query result;

                try
                {
                    result = JsonConvert.DeserializeObject<Query>(query);
                }
                catch (JsonSerializationException ex)
                {
                    // Serialization errors are reported as an ArgumentException against the query
                    // argument.
                    throw new ArgumentException(ex.Message, "query");
                }

                // Both DataSourceName and CommandText must be non-blank, or the query is rejected
                // before any data source is touched.
                if (string.IsNullOrWhiteSpace(result.DataSourceName))
                {
                    throw new ArgumentException(SR.DataSetQueryExecutor_DataSourceEmpty, "query");
                }

                if (string.IsNullOrWhiteSpace(result.CommandText))
                {
                    throw new ArgumentException(SR.DataSetQueryExecutor_CommandTextEmpty, "query");
                }

                return result;
            }

            private static DataParameter[] ParseParameters(string parameters)
            {
                // A blank parameters string means no parameters, not an error.
                if (string.IsNullOrWhiteSpace(parameters))
                {
                    return new DataParameter[0];
                }

                try
                {
                    return JsonConvert.DeserializeObject<DataParameter[]>(parameters);
                }
                catch (JsonSerializationException ex)
                {
                    throw new ArgumentException(ex.Message, "parameters");
                }
            }
        }
    }
}
