// Stand-in for the report engine (not the engine): the document of a page report. It resolves
// the report parameters, runs the data sets through ADO.NET and hands the rows to a rendering
// extension. There is no layout: interactivity is kept but changes nothing, and printing is not
// supported. Snapshots are JSON (definition, parameter values, rows).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Expressions.ExpressionObjectModel;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.Extensibility.Printing;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;
using GrapeCity.QuaveRen.PageReportModel;
using Newtonsoft.Json;

namespace GrapeCity.QuaveRen.Document
{
    /// <summary>What a rendering extension renders.</summary>
    public interface IReport
    {
    }

    /// <summary>The rendered content this stand-in's rendering extensions read.</summary>
    internal interface IReportData
    {
        string ReportName { get; }
        string EvaluationMessage { get; }
        IList<DataSetResult> RenderedDataSets { get; }
    }

    public enum PersistOptions
    {
        Default,
        Performance
    }

    public struct ActionKey
    {
        private readonly string _key;

        private ActionKey(string key)
        {
            _key = key;
        }

        public static explicit operator ActionKey(string key) => new ActionKey(key);

        public override string ToString() => _key ?? string.Empty;
    }

    public sealed class InteractiveActions
    {
        public ActionKey[] ClickHistory { get; set; }
    }

    public sealed class PageDocument : IReport, IReportData, IExpressionResolver, IDisposable
    {
        private ParameterCollection _parameters;
        private List<DataSetResult> _results;
        private DataAccess _access;

        internal PageDocument(PageReport report)
        {
            PageReport = report;
        }

        public PageReport PageReport { get; }

        public ParameterCollection Parameters => _parameters ?? (_parameters = BuildParameters(true));

        /// <summary>True once the data sets ran and none returned a row.</summary>
        public bool IsEmpty => _results != null && _results.All(r => r.Rows.Count == 0);

        public Printer Printer { get; } = new Printer();

        /// <summary>Kept for the document; without a layout it changes nothing.</summary>
        private InteractiveActions _interactivity;

        private string _evaluationMessage;

        string IReportData.ReportName => PageReport.Report.Name;

        string IReportData.EvaluationMessage => _evaluationMessage;

        IList<DataSetResult> IReportData.RenderedDataSets
        {
            get
            {
                Run();
                return _results;
            }
        }

        public void SetEvaluationMessage(string message)
        {
            _evaluationMessage = message;
        }

        public void Render(IRenderingExtension extension, StreamProvider provider, NameValueCollection settings)
        {
            if (extension == null)
                throw new ArgumentNullException(nameof(extension));
            Run();
            extension.Render(this, provider, settings ?? new NameValueCollection());
        }

        public void ApplyInteractivity(InteractiveActions actions)
        {
            _interactivity = actions;
        }

        public void Print(bool showPrintDialog, bool showPrintProgressDialog, bool usePrintingThread)
        {
            throw new NotSupportedException("Printing is not supported by this report engine stand-in.");
        }

        public void SaveSnapshot(Stream stream, PersistOptions options)
        {
            Run();
            var snapshot = new Snapshot
            {
                Definition = PageReport.Definition,
                Name = PageReport.Report.Name,
                EvaluationMessage = _evaluationMessage,
                Parameters = Parameters.ToDictionary(p => p.Name, p => p.Values.ToList()),
                DataSets = _results
            };
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                JsonSerializer.CreateDefault().Serialize(writer, snapshot);
        }

        public static PageDocument LoadSnapshot(Stream stream, ResourceLocator resourceLocator)
        {
            Snapshot snapshot;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                snapshot = (Snapshot)JsonSerializer.CreateDefault().Deserialize(reader, typeof(Snapshot));
            var report = new PageReport();
            if (resourceLocator != null)
                report.ResourceLocator = resourceLocator;
            report.Load(new StringReader(snapshot.Definition));
            report.Report.Name = snapshot.Name;
            var document = report.Document;
            document._evaluationMessage = snapshot.EvaluationMessage;
            document._parameters = document.BuildParameters(false);
            foreach (var parameter in document._parameters)
                if (snapshot.Parameters.TryGetValue(parameter.Name, out var values))
                    parameter.Values.AddRange(values);
            document._results = snapshot.DataSets;
            return document;
        }

        public void Dispose()
        {
        }

        /// <summary>Runs the data sets that are not only parameter value lists, once.</summary>
        internal void Run()
        {
            if (_results != null)
                return;
            var report = PageReport.Report;
            if (report.DataSets.Count == 0)
                throw new InvalidReportDefinitionException($"The report '{report.Name}' has no data sets.", ReportProcessingError.ReportHasNoDataSets);
            var parameterDataSets = new HashSet<string>(report.ReportParameters
                .SelectMany(p => new[] { p.ValidValues.DataSetReference, p.DefaultValue.DataSetReference })
                .Where(r => r != null).Select(r => r.DataSetName), StringComparer.OrdinalIgnoreCase);
            var dataSets = report.DataSets.Where(d => !parameterDataSets.Contains(d.Name)).ToList();
            var parameters = Parameters;
            _results = (dataSets.Count > 0 ? dataSets : report.DataSets).Select(RunDataSet).ToList();
        }

        private DataSetResult RunDataSet(PageReportModel.DataSet dataSet)
        {
            var report = PageReport.Report;
            var dataSourceName = dataSet.Query?.DataSourceName;
            var dataSource = report.DataSources.FirstOrDefault(d => string.Equals(d.Name, dataSourceName, StringComparison.OrdinalIgnoreCase))
                             ?? throw new ReportException($"The data source '{dataSourceName}' of the data set '{dataSet.Name}' was not found.");
            var access = _access ?? (_access = PageReport.CreateDataAccess());
            return access.Execute(dataSet.Name, PageReport.ResolveConnection(dataSource), dataSet.Query, this, null, null,
                System.Data.CommandBehavior.Default, 0);
        }

        private DataSetResult RunDataSet(string name)
        {
            var dataSet = PageReport.Report.DataSets.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                          ?? throw new ReportException($"The data set '{name}' was not found.");
            return RunDataSet(dataSet);
        }

        /// <summary>
        /// One runtime parameter per definition. When evaluating, the default and valid values
        /// are read from the definition or its data sets, in definition order.
        /// </summary>
        private ParameterCollection BuildParameters(bool evaluate)
        {
            var collection = new ParameterCollection();
            var definitions = PageReport.Report.ReportParameters;
            foreach (var definition in definitions)
            {
                collection.Add(new Parameter
                {
                    Name = definition.Name,
                    Prompt = string.IsNullOrEmpty(definition.Prompt) ? definition.Name : definition.Prompt,
                    DataType = (ParameterType)Enum.Parse(typeof(ParameterType), definition.DataType.ToString()),
                    Nullable = definition.Nullable,
                    Hidden = definition.Hidden,
                    Multiline = definition.Multiline,
                    MultiValue = definition.MultiValue,
                    AllowBlank = definition.AllowBlank,
                    DefinesValidValues = definition.ValidValues.DataSetReference != null || definition.ValidValues.ParameterValues.Count > 0
                });
            }
            foreach (var definition in definitions)
            {
                var parameter = collection.Find(definition.Name);
                foreach (var reference in new[] { definition.ValidValues.DataSetReference, definition.DefaultValue.DataSetReference }.Where(r => r != null))
                {
                    var dataSet = PageReport.Report.DataSets.FirstOrDefault(d => string.Equals(d.Name, reference.DataSetName, StringComparison.OrdinalIgnoreCase));
                    foreach (var name in dataSet?.Query?.QueryParameters.Select(q => q.Value?.ParameterName).Where(n => n != null) ?? Enumerable.Empty<string>())
                    {
                        var dependency = collection.Find(name);
                        if (dependency != null && dependency != parameter && !parameter.DependentParameters.Contains(dependency))
                            parameter.DependentParameters.Add(dependency);
                    }
                }
            }
            if (!evaluate)
                return collection;
            _parameters = collection;
            foreach (var definition in definitions)
            {
                var parameter = collection.Find(definition.Name);
                try
                {
                    EvaluateValues(definition, parameter);
                }
                catch (Exception e) when (!(e is ReportException))
                {
                    throw new ReportException($"Unable to evaluate the values of the parameter '{definition.Name}': {e.Message}", e);
                }
            }
            return collection;
        }

        private void EvaluateValues(ReportParameter definition, Parameter parameter)
        {
            if (definition.SelectAllValue != null)
                parameter.SelectAllValue = new ParameterValue { Value = ToType(definition.SelectAllValue.Evaluate(this), parameter.DataType) };
            foreach (var value in definition.ValidValues.ParameterValues)
            {
                var typed = ToType(value.Value?.Evaluate(this), parameter.DataType);
                parameter.ValidValues.Add(new ParameterValue { Value = typed, Label = Convert.ToString(value.Label?.Evaluate(this) ?? typed, CultureInfo.InvariantCulture) });
            }
            var valid = definition.ValidValues.DataSetReference;
            if (valid != null)
                parameter.ValidValues.AddRange(ReadValues(valid, parameter.DataType));
            var defaults = definition.DefaultValue.Values
                .Select(v => new ParameterValue { Value = ToType(v.Evaluate(this), parameter.DataType) }).ToList();
            if (definition.DefaultValue.DataSetReference != null)
            {
                var rows = ReadValues(definition.DefaultValue.DataSetReference, parameter.DataType);
                defaults.AddRange(parameter.MultiValue ? rows : rows.Take(1));
            }
            foreach (var value in defaults)
                value.Label = value.Label ?? parameter.ValidValues.FirstOrDefault(v => Equals(v.Value, value.Value))?.Label
                              ?? Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            parameter.DefaultValues.AddRange(defaults);
            parameter.Values.AddRange(defaults.Select(v => new ParameterValue { Label = v.Label, Value = v.Value }));
        }

        private IEnumerable<ParameterValue> ReadValues(DataSetReference reference, ParameterType type)
        {
            var result = RunDataSet(reference.DataSetName);
            var valueIndex = ColumnIndex(result, reference.ValueField);
            var labelIndex = string.IsNullOrEmpty(reference.LabelField) ? valueIndex : ColumnIndex(result, reference.LabelField);
            return result.Rows.Select(row => new ParameterValue
            {
                Value = ToType(row[valueIndex], type),
                Label = Convert.ToString(row[labelIndex], CultureInfo.InvariantCulture)
            }).ToList();
        }

        private static int ColumnIndex(DataSetResult result, string field)
        {
            var index = result.Columns.FindIndex(c => string.Equals(c.Name, field, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new ReportException($"The data set '{result.Name}' has no field '{field}'.");
            return index;
        }

        private static object ToType(object value, ParameterType type)
        {
            if (value == null || !(value is string text))
                return value;
            switch (type)
            {
                case ParameterType.Boolean:
                    return Convert.ToBoolean(text, CultureInfo.InvariantCulture);
                case ParameterType.DateTime:
                    return Convert.ToDateTime(text, CultureInfo.InvariantCulture);
                case ParameterType.Integer:
                    return Convert.ToInt32(text, CultureInfo.InvariantCulture);
                case ParameterType.Float:
                    return Convert.ToDouble(text, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }

        object IExpressionResolver.GetParameter(string name, bool label)
        {
            var parameter = Parameters.Find(name) ?? throw new ReportException($"The report has no parameter '{name}'.");
            if (!label)
                return parameter.CurrentValue;
            var labels = parameter.Values.Select(v => (object)v.Label).ToArray();
            return parameter.MultiValue ? labels : labels.FirstOrDefault();
        }

        object IExpressionResolver.GetField(string name)
        {
            throw new NotSupportedException("Field references are evaluated only in data regions, which this report engine stand-in has none of.");
        }

        object IExpressionResolver.GetCodeInstance(string instanceName) => PageReport.CreateCodeInstance(instanceName);

        private sealed class Snapshot
        {
            public string Definition { get; set; }
            public string Name { get; set; }
            public string EvaluationMessage { get; set; }
            public Dictionary<string, List<ParameterValue>> Parameters { get; set; }
            public List<DataSetResult> DataSets { get; set; }
        }
    }
}

namespace GrapeCity.QuaveRen.Export.Document
{
    using GrapeCity.QuaveRen.Document;

    /// <summary>A page document read back from its snapshot.</summary>
    public sealed class Document
    {
        private readonly IServiceProvider _services;
        private PageDocument _document;

        public Document()
        {
        }

        /// <summary>The services may supply the PageReport the snapshot was made from.</summary>
        public Document(IServiceProvider services)
        {
            _services = services;
        }

        public IReport Report => _document;

        /// <summary>Toggled items, kept; without a layout they change nothing.</summary>
        private uint[] _toggleHistory = new uint[0];

        public void Load(Stream stream)
        {
            var definition = _services?.GetService(typeof(PageReport)) as PageReport;
            _document = PageDocument.LoadSnapshot(stream, definition?.ResourceLocator);
        }

        public void Toggle(uint[] toggleHistory)
        {
            _toggleHistory = toggleHistory ?? new uint[0];
        }

        /// <summary>Writes the document again, as a snapshot, to the primary stream.</summary>
        public void Relayout(StreamProvider streamProvider)
        {
            if (_document == null)
                throw new InvalidOperationException("No document was loaded.");
            var stream = streamProvider.CreatePrimaryStream("application/json", ".json").OpenStream();
            _document.SaveSnapshot(stream, PersistOptions.Default);
            stream.Flush();
        }
    }
}
