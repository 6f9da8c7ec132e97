// Stand-in for the report engine (not the engine): data providers and data access. A report's
// DataProvider name is looked up in the configured data providers (InvariantName ->
// AssemblyQualifiedName of a DataProviderFactory or an ADO.NET DbProviderFactory); its data
// sets run through plain ADO.NET.
using System;
using System.Collections.Generic;
using System.Data.Common;
using IDbCommand = System.Data.IDbCommand;
using IDbConnection = System.Data.IDbConnection;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using GrapeCity.BI.Data.DataProviders;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Extensibility.Data;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using GrapeCity.QuaveRen.ReportsCore.Tools;

namespace GrapeCity.BI.Data.DataProviders
{
    /// <summary>A configured data provider: its name in reports and the type that makes connections.</summary>
    public sealed class DataProviderInfo
    {
        public DataProviderInfo(string invariantName, string assemblyQualifiedName)
        {
            InvariantName = invariantName;
            AssemblyQualifiedName = assemblyQualifiedName;
        }

        public string InvariantName { get; }
        public string AssemblyQualifiedName { get; }
    }

    public static class DataProviderFactories
    {
        /// <summary>
        /// The factory configured under the name (ignoring case), else an ADO.NET provider
        /// registered under that invariant name in the application configuration, else null.
        /// </summary>
        public static DataProviderFactory GetFactory(string name, DataProviderInfo[] providers)
        {
            var info = (providers ?? new DataProviderInfo[0])
                .FirstOrDefault(p => string.Equals(p.InvariantName, name, StringComparison.OrdinalIgnoreCase));
            if (info != null)
                return Create(Type.GetType(info.AssemblyQualifiedName, true));
            try
            {
                return string.IsNullOrEmpty(name) ? null : new DbDataProviderFactory(DbProviderFactories.GetFactory(name));
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (System.Configuration.ConfigurationException)
            {
                return null;
            }
        }

        private static DataProviderFactory Create(Type type)
        {
            if (typeof(DataProviderFactory).IsAssignableFrom(type))
                return (DataProviderFactory)Activator.CreateInstance(type);
            if (typeof(DbProviderFactory).IsAssignableFrom(type))
            {
                var instance = type.GetField("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                               ?? Activator.CreateInstance(type, true);
                return new DbDataProviderFactory((DbProviderFactory)instance);
            }
            throw new InvalidOperationException($"The data provider type '{type.FullName}' is neither a DataProviderFactory nor a DbProviderFactory.");
        }
    }

    /// <summary>An ADO.NET provider factory seen as a report data provider.</summary>
    internal sealed class DbDataProviderFactory : DataProviderFactory
    {
        public DbDataProviderFactory(DbProviderFactory factory)
        {
            Factory = factory;
        }

        public DbProviderFactory Factory { get; }

        public override IDbConnection CreateConnection() => Factory.CreateConnection();
    }

    public sealed class DataParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public enum CommandBehavior
    {
        Default,
        SingleResult,
        SingleRow,
        SchemaOnly
    }

    public sealed class DataTable
    {
        public DataTable(IEnumerable<DataColumn> columns, IEnumerable<DataRow> rows)
        {
            Columns = columns.ToList();
            Rows = rows.ToList();
        }

        public List<DataColumn> Columns { get; }
        public List<DataRow> Rows { get; }
    }

    public sealed class DataRow
    {
        public DataRow(object[] values)
        {
            Values = values;
        }

        public object[] Values { get; }
    }
}

namespace GrapeCity.QuaveRen.Extensibility.Data
{
    /// <summary>Makes the connections of one kind of data source.</summary>
    public abstract class DataProviderFactory
    {
        public abstract IDbConnection CreateConnection();
    }

    public sealed class DataColumn
    {
        public DataColumn(string name, string dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }
        public string DataType { get; }
    }

    public interface IDataParameter
    {
        string ParameterName { get; }
    }
}

namespace GrapeCity.QuaveRen.Extensibility.Data.SchemaModel
{
    public sealed class DataSchema
    {
        public List<SchemaTable> Tables { get; } = new List<SchemaTable>();
    }

    public sealed class SchemaTable
    {
        public string Schema { get; set; }
        public string Name { get; set; }
        public List<DataColumn> Columns { get; } = new List<DataColumn>();
    }
}

namespace GrapeCity.QuaveRen.ReportsCore.Tools
{
    [Serializable]
    public class DataSourceException : Exception
    {
        public DataSourceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected DataSourceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

namespace GrapeCity.QuaveRen.ReportsCore.Data.DataProviders
{
    /// <summary>Services handed to data providers that need them (the semantic data provider).</summary>
    public interface IDataSourceConnectionContext
    {
        T Get<T>() where T : class;
    }

    public interface IDataSourceConnectionProvider
    {
        IDataSourceConnectionContext DataSourceConnectionContext { get; set; }
    }
}

namespace GrapeCity.QuaveRen
{
    /// <summary>The rows one data set returned.</summary>
    internal sealed class DataSetResult
    {
        public string Name { get; set; }
        public List<DataColumn> Columns { get; set; } = new List<DataColumn>();
        public List<object[]> Rows { get; set; } = new List<object[]>();
    }

    /// <summary>Runs queries of data sources through ADO.NET.</summary>
    internal sealed class DataAccess
    {
        private readonly DataProviderInfo[] _providers;
        private readonly IDataSourceConnectionContext _context;

        public DataAccess(IEnumerable<DataProviderInfo> providers, IDataSourceConnectionContext context)
        {
            _providers = (providers ?? Enumerable.Empty<DataProviderInfo>()).ToArray();
            _context = context;
        }

        public IDbConnection Open(ConnectionProperties properties, IExpressionResolver resolver, string userName, string password,
            out DataProviderFactory factory)
        {
            if (properties == null)
                throw new DataSourceException("The data source has no connection properties.", null);
            factory = DataProviderFactories.GetFactory(properties.DataProvider, _providers);
            if (factory == null)
                throw new DataSourceException($"The data provider '{properties.DataProvider}' is not configured.", null);
            if (factory is IDataSourceConnectionProvider contextual)
                contextual.DataSourceConnectionContext = _context;
            var connectionString = Convert.ToString(properties.ConnectString?.Evaluate(resolver));
            if (!string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(password))
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                builder["User ID"] = userName ?? string.Empty;
                builder["Password"] = password ?? string.Empty;
                connectionString = builder.ConnectionString;
            }
            var connection = factory.CreateConnection();
            try
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                return connection;
            }
            catch (Exception e)
            {
                connection.Dispose();
                throw new DataSourceException(e.Message, e);
            }
        }

        public DataSetResult Execute(string name, ConnectionProperties properties, Query query, IExpressionResolver resolver,
            string userName, string password, System.Data.CommandBehavior behavior, int limit)
        {
            if (query == null || string.IsNullOrWhiteSpace(query.CommandText))
                throw new ReportException($"The data set '{name}' has no command text.");
            using (var connection = Open(properties, resolver, userName, password, out _))
            using (var command = CreateCommand(connection, query, resolver))
            {
                try
                {
                    using (var reader = command.ExecuteReader(behavior))
                    {
                        var result = new DataSetResult { Name = name };
                        for (var i = 0; i < reader.FieldCount; i++)
                            result.Columns.Add(new DataColumn(reader.GetName(i), reader.GetFieldType(i)?.Name));
                        while ((limit <= 0 || result.Rows.Count < limit) && reader.Read())
                        {
                            var values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            result.Rows.Add(values.Select(v => v == DBNull.Value ? null : v).ToArray());
                        }
                        return result;
                    }
                }
                catch (DbException e)
                {
                    throw new DataSourceException(e.Message, e);
                }
            }
        }

        public IDbCommand CreateCommand(IDbConnection connection, Query query, IExpressionResolver resolver)
        {
            var command = connection.CreateCommand();
            command.CommandText = query.CommandText;
            if (string.Equals(query.CommandType, "StoredProcedure", StringComparison.OrdinalIgnoreCase))
                command.CommandType = System.Data.CommandType.StoredProcedure;
            foreach (var queryParameter in query.QueryParameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = queryParameter.Name;
                parameter.Value = ToDbValue(queryParameter.Value?.Evaluate(resolver));
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>Several values go as one typed array when they share a type.</summary>
        private static object ToDbValue(object value)
        {
            if (value is object[] values)
            {
                if (values.Length == 1)
                    return ToDbValue(values[0]);
                var types = values.Where(v => v != null).Select(v => v.GetType()).Distinct().ToArray();
                if (types.Length == 1)
                {
                    var array = Array.CreateInstance(types[0], values.Length);
                    Array.Copy(values, array, values.Length);
                    return array;
                }
            }
            return value ?? DBNull.Value;
        }
    }
}
