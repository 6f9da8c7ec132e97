// Stand-in for the report engine (not the engine): data snapshots. A data definition names the
// data sets of a report to fetch (all when it names none); fetching runs them through ADO.NET,
// sorting reorders the fetched rows by the sorted fields. Snapshots are JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GrapeCity.BI.Data.DataProviders;
using GrapeCity.Enterprise.Data.DataEngine.DataProcessing;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.ReportsCore.Data.DataProviders;
using Newtonsoft.Json;
using DataParameter = GrapeCity.Enterprise.Data.DataEngine.DataProcessing.DataParameter;

namespace GrapeCity.Enterprise.Data.DataEngine.DataProcessing
{
    public sealed class DataParameter
    {
        public DataParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public sealed class InteractiveSort
    {
        public InteractiveSort(ExpressionInfo expression, string key, SortDirection direction)
        {
            Expression = expression;
            Key = key;
            Direction = direction;
        }

        public ExpressionInfo Expression { get; }
        public string Key { get; }
        public SortDirection Direction { get; }
    }

    /// <summary>The sorts of each data region, by region number.</summary>
    public sealed class InteractiveSortState
    {
        internal Dictionary<int, InteractiveSort[]> Sorts { get; } = new Dictionary<int, InteractiveSort[]>();

        public void Set(int regionId, InteractiveSort[] sorts)
        {
            Sorts[regionId] = sorts;
        }
    }

    public class Region
    {
        public string Name { get; set; }
    }
}

namespace GrapeCity.Enterprise.Data.DataEngine.Def
{
    /// <summary>A data definition: the report's name and the data sets to fetch.</summary>
    public sealed class Report : Region
    {
        public List<string> DataSets { get; set; } = new List<string>();
    }
}

namespace GrapeCity.QuaveRen.ReportsCore.Data
{
    public static class EngineDataProcessor
    {
        public sealed class DataExecutionContext
        {
            public IDataSet[] DataSets { get; set; }
            public PageReportModel.DataSource[] DataSources { get; set; }
            public ReportParameter[] ReportParameters { get; set; }
        }

        public interface IDataExecutionContextProvider
        {
            DataExecutionContext GetContext(string name);
        }

        /// <summary>Runs the definition's data sets of the root report ("Report") with the given parameter values.</summary>
        public static ReportDataSnapshot FetchData(Enterprise.Data.DataEngine.Def.Report definition, IDataExecutionContextProvider contexts,
            DataProviderInfo[] dataProviders, ResourceLocator resourceLocator, DataParameter[] parameters, IServiceProvider services)
        {
            var context = contexts.GetContext("Report");
            var names = definition?.DataSets ?? new List<string>();
            var connectionContext = services?.GetService(typeof(IDataSourceConnectionContext)) as IDataSourceConnectionContext
                                    ?? resourceLocator?.ServiceProvider?.GetService(typeof(IDataSourceConnectionContext)) as IDataSourceConnectionContext;
            var access = new DataAccess(dataProviders, connectionContext);
            var resolver = new Resolver(parameters ?? new DataParameter[0], context.ReportParameters ?? new ReportParameter[0]);
            var snapshot = new ReportDataSnapshot { ReportDataDefinition = definition };
            foreach (var dataSet in context.DataSets.Where(d => names.Count == 0 || names.Contains(d.Name, StringComparer.OrdinalIgnoreCase)))
            {
                var dataSourceName = dataSet.Query?.DataSourceName;
                var dataSource = (context.DataSources ?? new PageReportModel.DataSource[0])
                    .FirstOrDefault(d => string.Equals(d.Name, dataSourceName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ReportException($"The data source '{dataSourceName}' of the data set '{dataSet.Name}' was not found.");
                snapshot.DataSets.Add(access.Execute(dataSet.Name, PageReport.ResolveConnection(dataSource, resourceLocator), dataSet.Query,
                    resolver, null, null, System.Data.CommandBehavior.Default, 0));
            }
            return snapshot;
        }

        /// <summary>A copy of the snapshot whose data sets (by region number) are ordered by the sorted fields.</summary>
        public static ReportDataSnapshot RebuildResultTree(ReportDataSnapshot snapshot, DataParameter[] parameters,
            IDataExecutionContextProvider contexts, InteractiveSortState sortState)
        {
            var result = new ReportDataSnapshot { ReportDataDefinition = snapshot.ReportDataDefinition };
            for (var region = 0; region < snapshot.DataSets.Count; region++)
            {
                var dataSet = snapshot.DataSets[region];
                IEnumerable<object[]> rows = dataSet.Rows;
                if (sortState != null && sortState.Sorts.TryGetValue(region, out var sorts))
                {
                    IOrderedEnumerable<object[]> ordered = null;
                    foreach (var sort in sorts)
                    {
                        var field = sort.Expression?.FieldName;
                        var index = dataSet.Columns.FindIndex(c => string.Equals(c.Name, field, StringComparison.OrdinalIgnoreCase));
                        if (index < 0)
                            throw new ReportException($"The data set '{dataSet.Name}' has no field to sort by in '{sort.Expression}'.");
                        Func<object[], object> key = row => row[index];
                        var descending = sort.Direction == SortDirection.Descending;
                        ordered = ordered == null
                            ? (descending ? rows.OrderByDescending(key, ValueComparer.Instance) : rows.OrderBy(key, ValueComparer.Instance))
                            : (descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance));
                    }
                    rows = ordered ?? rows;
                }
                result.DataSets.Add(new DataSetResult { Name = dataSet.Name, Columns = dataSet.Columns, Rows = rows.ToList() });
            }
            return result;
        }

        /// <summary>Numbers compare as numbers, other values of one type by themselves, the rest as text.</summary>
        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                    return x == null ? (y == null ? 0 : -1) : 1;
                if (IsNumber(x) && IsNumber(y))
                    return Convert.ToDouble(x).CompareTo(Convert.ToDouble(y));
                if (x.GetType() == y.GetType() && x is IComparable comparable)
                    return comparable.CompareTo(y);
                return string.CompareOrdinal(x.ToString(), y.ToString());
            }

            private static bool IsNumber(object value) =>
                value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal;
        }

        /// <summary>Parameter values given to the fetch, else the report parameter's constant defaults.</summary>
        private sealed class Resolver : IExpressionResolver
        {
            private readonly DataParameter[] _parameters;
            private readonly ReportParameter[] _definitions;

            public Resolver(DataParameter[] parameters, ReportParameter[] definitions)
            {
                _parameters = parameters;
                _definitions = definitions;
            }

            public object GetParameter(string name, bool label)
            {
                var given = _parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (given != null)
                    return given.Value;
                var definition = _definitions.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                                 ?? throw new ReportException($"The report has no parameter '{name}'.");
                var defaults = definition.DefaultValue.Values.Where(v => v.IsConstant).Select(v => (object)v.Expression).ToArray();
                return definition.MultiValue ? defaults : defaults.FirstOrDefault();
            }

            public object GetField(string name) =>
                throw new NotSupportedException("Field references are not evaluated while fetching data.");

            public object GetCodeInstance(string instanceName) =>
                throw new NotSupportedException("Code classes are not evaluated while fetching data.");
        }
    }
}

namespace GrapeCity.QuaveRen.Persistence
{
    /// <summary>Saves and loads snapshots as JSON; both formats are JSON in this stand-in.</summary>
    public static class SnapshotSerializer
    {
        public enum Format
        {
            Json,
            Erd
        }

        public static JsonSerializer CreateSerializer(bool indented) =>
            JsonSerializer.Create(new JsonSerializerSettings { Formatting = indented ? Formatting.Indented : Formatting.None });

        public static void Save(Stream stream, object value, Format format, bool indented)
        {
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                CreateSerializer(indented).Serialize(writer, value);
        }

        public static T Load<T>(Stream stream, Format format)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            using (var json = new JsonTextReader(reader))
                return CreateSerializer(false).Deserialize<T>(json);
        }
    }
}
