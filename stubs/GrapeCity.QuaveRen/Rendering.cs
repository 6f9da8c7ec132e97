// Stand-in for the report engine (not the engine): rendering extensions. With no layout engine,
// the two renderers here write the rows of the report's data sets as they are: CSV, or an HTML
// page with one table per data set. Each output counts as one page.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Extensibility.Layout;
using GrapeCity.QuaveRen.Extensibility.Rendering;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;

namespace GrapeCity.QuaveRen.Extensibility.Rendering
{
    public interface IRenderingExtension
    {
        void Render(IReport report, StreamProvider streams);
        void Render(IReport report, StreamProvider streams, NameValueCollection settings);
    }

    public sealed class PageReadyEventArgs : EventArgs
    {
        public PageReadyEventArgs(int currentPage)
        {
            CurrentPage = currentPage;
        }

        public int CurrentPage { get; }
    }

    public interface IRenderingExtensionInternal : IRenderingExtension
    {
        event EventHandler<PageReadyEventArgs> PageReady;

        /// <summary>The layout of the last rendering; null when there is none.</summary>
        ILayoutTree LayoutTree { get; }
    }

    public interface ISettings
    {
        NameValueCollection GetSettings();
        void ApplySettings(NameValueCollection settings);
    }

    public interface IConfigurable
    {
        ISettings GetSupportedSettings();
    }

    /// <summary>Settings kept as names and values.</summary>
    internal sealed class Settings : ISettings
    {
        private readonly NameValueCollection _values;

        public Settings(NameValueCollection values)
        {
            _values = values;
        }

        public NameValueCollection GetSettings() => new NameValueCollection(_values);

        public void ApplySettings(NameValueCollection settings)
        {
            foreach (string key in settings)
                _values[key] = settings[key];
        }
    }

    /// <summary>Writes the rows of the rendered data sets to the primary stream.</summary>
    public abstract class TableRenderingExtension : IRenderingExtensionInternal, IConfigurable
    {
        private readonly NameValueCollection _settings;

        protected TableRenderingExtension(NameValueCollection defaults)
        {
            _settings = defaults;
        }

        public event EventHandler<PageReadyEventArgs> PageReady;

        public ILayoutTree LayoutTree => null;

        public ISettings GetSupportedSettings() => new Settings(_settings);

        public void Render(IReport report, StreamProvider streams) => Render(report, streams, null);

        public void Render(IReport report, StreamProvider streams, NameValueCollection settings)
        {
            var data = report as IReportData ?? throw new NotSupportedException("The report was not made by this report engine stand-in.");
            var effective = new NameValueCollection(_settings);
            foreach (string key in settings ?? new NameValueCollection())
                effective[key] = settings[key];
            var stream = streams.CreatePrimaryStream(MimeType, FileExtension).OpenStream();
            var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true);
            Write(writer, data, effective);
            writer.Flush();
            stream.Flush();
            PageReady?.Invoke(this, new PageReadyEventArgs(1));
        }

        protected abstract string MimeType { get; }

        protected abstract string FileExtension { get; }

        internal abstract void Write(TextWriter writer, IReportData data, NameValueCollection settings);

        protected static string Format(object value) =>
            value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
    }
}

namespace GrapeCity.QuaveRen.Export.Csv
{
    /// <summary>CSV: per data set a header line and one line per row; data sets apart by an empty line.</summary>
    public sealed class CsvRenderingExtension : TableRenderingExtension
    {
        public CsvRenderingExtension() : base(new NameValueCollection { { "ColumnsDelimiter", "," }, { "ColumnHeaders", "True" } })
        {
        }

        protected override string MimeType => "text/csv";

        protected override string FileExtension => ".csv";

        internal override void Write(TextWriter writer, IReportData data, NameValueCollection settings)
        {
            var delimiter = string.IsNullOrEmpty(settings["ColumnsDelimiter"]) ? "," : settings["ColumnsDelimiter"];
            var headers = !string.Equals(settings["ColumnHeaders"], "False", StringComparison.OrdinalIgnoreCase);
            var first = true;
            foreach (var dataSet in data.RenderedDataSets)
            {
                if (!first)
                    writer.WriteLine();
                first = false;
                if (headers)
                    writer.WriteLine(string.Join(delimiter, dataSet.Columns.Select(c => Quote(c.Name, delimiter))));
                foreach (var row in dataSet.Rows)
                    writer.WriteLine(string.Join(delimiter, row.Select(v => Quote(Format(v), delimiter))));
            }
            if (!string.IsNullOrEmpty(data.EvaluationMessage))
            {
                writer.WriteLine();
                writer.WriteLine(Quote(WebUtility.HtmlDecode(Regex.Replace(data.EvaluationMessage, "<[^>]*>", string.Empty)).Trim(), delimiter));
            }
        }

        private static string Quote(string text, string delimiter)
        {
            text = text ?? string.Empty;
            return text.Contains(delimiter) || text.Contains("\"") || text.Contains("\n") || text.Contains("\r")
                ? "\"" + text.Replace("\"", "\"\"") + "\""
                : text;
        }
    }
}

namespace GrapeCity.QuaveRen.Export.Html.Page
{
    /// <summary>HTML: the report name, then one table per data set.</summary>
    public sealed class HtmlRenderingExtension : TableRenderingExtension
    {
        public HtmlRenderingExtension() : base(new NameValueCollection())
        {
        }

        /// <summary>Metadata of the last layout; null, there is no layout.</summary>
        public IMetadataDictionary LayoutMetadata => null;

        protected override string MimeType => "text/html";

        protected override string FileExtension => ".html";

        internal override void Write(TextWriter writer, IReportData data, NameValueCollection settings)
        {
            var name = WebUtility.HtmlEncode(data.ReportName ?? string.Empty);
            // The id under which the renderer keeps the document for its exports (metaDocumentId),
            // for the page's reader.
            var documentId = settings["metaDocumentId"] == null ? string.Empty : $"<meta name=\"DocumentId\" content=\"{WebUtility.HtmlEncode(settings["metaDocumentId"])}\">";
            writer.WriteLine($"<!DOCTYPE html><html><head><meta charset=\"utf-8\">{documentId}<title>{name}</title></head><body>");
            writer.WriteLine($"<h1>{name}</h1>");
            foreach (var dataSet in data.RenderedDataSets)
            {
                writer.WriteLine($"<table data-set=\"{WebUtility.HtmlEncode(dataSet.Name ?? string.Empty)}\">");
                writer.WriteLine("<tr>" + string.Concat(dataSet.Columns.Select(c => $"<th>{WebUtility.HtmlEncode(c.Name)}</th>")) + "</tr>");
                foreach (var row in dataSet.Rows)
                    writer.WriteLine("<tr>" + string.Concat(row.Select(v => $"<td>{WebUtility.HtmlEncode(Format(v) ?? string.Empty)}</td>")) + "</tr>");
                writer.WriteLine("</table>");
            }
            if (!string.IsNullOrEmpty(data.EvaluationMessage))
                writer.WriteLine($"<p>{data.EvaluationMessage}</p>");
            writer.WriteLine("</body></html>");
        }
    }
}
