// Stand-in for the report engine (not the engine): section reports. LoadLayout reads the layout
// XML and keeps its name, parameters, sections, script, page settings and data source
// (<DataSources><DataSource DataProvider="..." ConnectionString="..." SQL="..." /></DataSources>).
// Run queries the data source (report parameters bound as @Key parameters) and fills the
// document with pages of text rows. Exports write those rows; printing is not supported.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Configuration;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.Export.Html;
using GrapeCity.QuaveRen.Extensibility.Printing;
using GrapeCity.QuaveRen.SectionReportModel;
using Newtonsoft.Json;

namespace GrapeCity.QuaveRen
{
    public class SectionReport : IDisposable
    {
        private const float RowHeight = 0.2f;
        private const float Margin = 0.5f;

        private readonly Dictionary<string, object> _namedItems = new Dictionary<string, object>();
        private string _dataProvider;
        private string _connectionString;
        private string _sql;

        public string Name { get; set; }
        public string Script { get; set; } = string.Empty;
        public bool ShowParameterUI { get; set; } = true;
        public SectionReportModel.ParameterCollection Parameters { get; } = new SectionReportModel.ParameterCollection();
        public SectionReportModel.PageSettings PageSettings { get; } = new SectionReportModel.PageSettings();
        public SectionCollection Sections { get; } = new SectionCollection();
        public SectionDocument Document { get; } = new SectionDocument();

        public event EventHandler ReportStart;

        /// <summary>An object the report's script can reach by name.</summary>
        public void AddNamedItem(string name, object item)
        {
            // The items are only stored: this stub never runs the layout's Script, so nothing can
            // reach them, while the library makes them available to the report's script.
            _namedItems[name] = item;
        }

        public void LoadLayout(XmlReader reader)
        {
            LoadLayout(reader, out var errors);
            if (errors.Count > 0)
                throw new ReportException(string.Join(Environment.NewLine, errors.Cast<string>()));
        }

        public void LoadLayout(XmlReader reader, out ArrayList errors)
        {
            errors = new ArrayList();
            var root = XDocument.Load(reader).Root ?? throw new ReportException("The layout is empty.");
            Name = (string)root.Attribute("Name") ?? Name;
            Script = Child(root, "Script")?.Value ?? string.Empty;
            if (int.TryParse((string)Child(root, "PageSettings")?.Attribute("Orientation"), out var orientation))
                PageSettings.Orientation = (PageOrientation)orientation;
            Parameters.Clear();
            foreach (var e in Children(Child(root, "Parameters"), "Parameter"))
            {
                var type = (string)e.Attribute("Type") ?? "String";
                if (!Enum.TryParse(type, true, out SectionReportModel.Parameter.DataType dataType) || !Enum.IsDefined(typeof(SectionReportModel.Parameter.DataType), dataType))
                {
                    errors.Add($"The parameter '{(string)e.Attribute("Key")}' has an unknown type '{type}'.");
                    continue;
                }
                Parameters.Add(new SectionReportModel.Parameter
                {
                    Key = (string)e.Attribute("Key"),
                    Prompt = (string)e.Attribute("Prompt"),
                    PromptUser = !string.Equals((string)e.Attribute("PromptUser"), "False", StringComparison.OrdinalIgnoreCase),
                    Type = dataType,
                    DefaultValue = (string)e.Attribute("DefaultValue"),
                    Value = (string)e.Attribute("DefaultValue"),
                    QueryCreated = string.Equals((string)e.Attribute("QueryCreated"), "True", StringComparison.OrdinalIgnoreCase)
                });
            }
            Sections.Clear();
            foreach (var e in Children(Child(root, "Sections"), "Section"))
            {
                var section = new Section { Name = (string)e.Attribute("Name") };
                foreach (var c in Children(e, "Control"))
                {
                    var type = (string)c.Attribute("Type") ?? string.Empty;
                    var control = type.EndsWith("SubReport", StringComparison.OrdinalIgnoreCase) ? new SubReport { ReportName = (string)c.Attribute("ReportName") }
                        : type.IndexOf("OLE", StringComparison.OrdinalIgnoreCase) >= 0 ? new OleObject()
                        : new ARControl();
                    control.Name = (string)c.Attribute("Name");
                    section.Controls.Add(control);
                }
                Sections.Add(section);
            }
            var dataSource = Children(Child(root, "DataSources"), "DataSource").FirstOrDefault();
            _dataProvider = (string)dataSource?.Attribute("DataProvider");
            _connectionString = (string)dataSource?.Attribute("ConnectionString");
            _sql = (string)dataSource?.Attribute("SQL");
        }

        /// <summary>Raises ReportStart, reads the rows and lays them out one line each, page after page.</summary>
        public void Run()
        {
            ReportStart?.Invoke(this, EventArgs.Empty);
            Document.Name = Name;
            Document.Pages.Clear();
            Document.Bookmarks.Clear();
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(_sql))
            {
                var query = new PageReportModel.Query { CommandText = _sql };
                foreach (var parameter in Parameters.Where(p => !string.IsNullOrEmpty(p.Key) && _sql.Contains("@" + p.Key)))
                    query.QueryParameters.Add(new PageReportModel.QueryParameter { Name = "@" + parameter.Key, Value = $"=Parameters!{parameter.Key}.Value" });
                var result = new DataAccess(new ReportingConfiguration(new DefaultConfigurationProvider()).DataProviders, null)
                    .Execute(Name, new PageReportModel.ConnectionProperties { DataProvider = _dataProvider, ConnectString = _connectionString },
                        query, new ParameterResolver(Parameters), null, null, System.Data.CommandBehavior.Default, 0);
                lines.Add(string.Join(" | ", result.Columns.Select(c => c.Name)));
                lines.AddRange(result.Rows.Select(r => string.Join(" | ", r.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
            }
            var landscape = PageSettings.Orientation == PageOrientation.Landscape;
            var width = landscape ? 11f : 8.5f;
            var height = landscape ? 8.5f : 11f;
            // Rows go onto the pages at a fixed height instead of through the report's sections:
            // (11 − 2 × 0.5) / 0.2 gives 50 rows on a portrait page, and (8.5 − 1) / 0.2 = 37.5,
            // cut to 37, on a landscape one; the loop below still adds one empty page when there
            // are no rows.
            var perPage = (int)((height - 2 * Margin) / RowHeight);
            for (var start = 0; start == 0 || start < lines.Count; start += perPage)
            {
                var page = new Page { Width = width, Height = height };
                Document.Pages.Add(page);
                foreach (var line in lines.Skip(start).Take(perPage))
                    page.DrawText(line, new RectangleF(Margin, Margin + RowHeight * page.Items.Count, width - 2 * Margin, RowHeight));
            }
            // A subreport's pages are added after all of the main report's pages instead of being
            // drawn inside its control, and only subreports whose Report was set beforehand run; a
            // ReportName alone loads nothing.
            foreach (var subReport in Sections.SelectMany(s => s.Controls.OfType<SubReport>()).Where(s => s.Report != null))
            {
                subReport.Report.Run();
                foreach (var page in subReport.Report.Document.Pages.ToList())
                    Document.Pages.Add(page);
            }
        }

        public void Dispose()
        {
            Document.Dispose();
        }

        private static XElement Child(XElement parent, string name) => Children(parent, name).FirstOrDefault();

        private sealed class ParameterResolver : IExpressionResolver
        {
            private readonly SectionReportModel.ParameterCollection _parameters;

            public ParameterResolver(SectionReportModel.ParameterCollection parameters)
            {
                _parameters = parameters;
            }

            public object GetParameter(string name, bool label) => _parameters.First(p => p.Key == name).TypedValue;

            public object GetField(string name) => throw new NotSupportedException("Field references are not evaluated in section reports.");

            public object GetCodeInstance(string instanceName) => throw new NotSupportedException("Code classes are not evaluated in section reports.");
        }

        private static IEnumerable<XElement> Children(XElement parent, string name) =>
            parent == null ? Enumerable.Empty<XElement>() : parent.Elements().Where(e => e.Name.LocalName == name);
    }
}

namespace GrapeCity.QuaveRen.SectionReportModel
{
    public enum PageOrientation
    {
        Default,
        Portrait,
        Landscape
    }

    public sealed class PageSettings
    {
        public PageOrientation Orientation { get; set; }
    }

    public sealed class Parameter
    {
        public enum DataType
        {
            String,
            Date,
            Boolean
        }

        public string Key { get; set; }
        public string Prompt { get; set; }
        public bool PromptUser { get; set; }
        public DataType Type { get; set; }
        public string DefaultValue { get; set; }
        public string Value { get; set; }
        public bool QueryCreated { get; set; }

        /// <summary>The value as a query takes it: quotes around text removed, dates and flags parsed.</summary>
        internal object TypedValue
        {
            get
            {
                if (Value == null)
                    return null;
                switch (Type)
                {
                    case DataType.Date:
                        return DateTime.Parse(Value, CultureInfo.InvariantCulture);
                    case DataType.Boolean:
                        return Value == "1" || Value.StartsWith("t", StringComparison.OrdinalIgnoreCase);
                    default:
                        var text = Value.Trim();
                        return text.Length >= 2 && (text[0] == '"' || text[0] == '\'') && text[text.Length - 1] == text[0]
                            ? text.Substring(1, text.Length - 2) : Value;
                }
            }
        }
    }

    public sealed class ParameterCollection : Collection<Parameter>
    {
        public bool AtLeastOneNeedsPrompt() => this.Any(p => p.PromptUser);
    }

    public class ARControl
    {
        public string Name { get; set; }
    }

    public sealed class SubReport : ARControl
    {
        public string ReportName { get; set; }
        public SectionReport Report { get; set; }
    }

    public sealed class OleObject : ARControl
    {
    }

    public sealed class Section
    {
        public string Name { get; set; }
        public Collection<ARControl> Controls { get; } = new Collection<ARControl>();
    }

    public sealed class SectionCollection : Collection<Section>
    {
    }
}

namespace GrapeCity.QuaveRen.Document.Section
{
    public enum ControlType
    {
        Bookmark
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public sealed class PageText
    {
        public string Text { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    /// <summary>A page of text items; sizes in inches.</summary>
    public sealed class Page
    {
        private string _controlInfo;

        public float Width { get; set; } = 8.5f;
        public float Height { get; set; } = 11f;
        public List<PageText> Items { get; set; } = new List<PageText>();
        [JsonIgnore] public Color ForeColor { get; set; }
        [JsonIgnore] public Color BackColor { get; set; }
        [JsonIgnore] public TextAlignment TextAlignment { get; set; }
        [JsonIgnore] public float TextAngle { get; set; }
        [JsonIgnore] public bool WordWrap { get; set; }
        [JsonIgnore] public Font Font { get; set; }
        [JsonIgnore] internal SectionDocument Owner { get; set; }

        public void DrawText(string text, RectangleF bounds)
        {
            Items.Add(new PageText { Text = text, Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height });
        }

        /// <summary>A bookmark control marks its label at the top of its bounds.</summary>
        public void ControlInfoBegin(ControlType type, string info, RectangleF bounds)
        {
            _controlInfo = info;
            if (type == ControlType.Bookmark && Owner != null)
                Owner.Bookmarks.Add(new Bookmark { Label = info, Offset = bounds.Top, PageNumber = Owner.Pages.IndexOf(this) + 1 });
        }

        public void ControlInfoEnd()
        {
            _controlInfo = null;
        }

        /// <summary>The pages hold text only, so there are no images to convert.</summary>
        public void ConvertImageToPng()
        {
        }

        public static void ConvertImageToPng(Page page) => page.ConvertImageToPng();
    }

    public sealed class PageCollection : Collection<Page>
    {
        private readonly SectionDocument _owner;

        internal PageCollection(SectionDocument owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, Page item)
        {
            item.Owner = _owner;
            base.InsertItem(index, item);
        }
    }

    public sealed class Bookmark
    {
        public string Label { get; set; }
        public float Offset { get; set; }
        public int PageNumber { get; set; }
    }
}

namespace GrapeCity.QuaveRen.Document
{
    /// <summary>The pages of a run section report; saved and loaded as JSON.</summary>
    public sealed class SectionDocument : IDisposable
    {
        public SectionDocument()
        {
            Pages = new PageCollection(this);
        }

        public string Name { get; set; }
        public PageCollection Pages { get; }
        public List<Bookmark> Bookmarks { get; } = new List<Bookmark>();
        public Printer Printer { get; } = new Printer();

        /// <summary>
        /// Only the JSON that Save writes can be read; a document saved by the library in its own
        /// format cannot be loaded here.
        /// </summary>
        public void Load(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                var saved = (Saved)JsonSerializer.CreateDefault().Deserialize(reader, typeof(Saved));
                Name = saved.Name;
                Pages.Clear();
                foreach (var page in saved.Pages)
                    Pages.Add(page);
                Bookmarks.Clear();
                Bookmarks.AddRange(saved.Bookmarks);
            }
        }

        public void Save(Stream stream)
        {
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
                JsonSerializer.CreateDefault().Serialize(writer, new Saved { Name = Name, Pages = Pages.ToList(), Bookmarks = Bookmarks });
        }

        public void Print(bool showPrintDialog, bool showPrintProgressDialog, bool usePrintingThread)
        {
            throw new NotSupportedException("Printing is not supported by this report engine stand-in.");
        }

        public void Dispose()
        {
        }

        private sealed class Saved
        {
            public string Name { get; set; }
            public List<Page> Pages { get; set; }
            public List<Bookmark> Bookmarks { get; set; }
        }
    }
}

namespace GrapeCity.QuaveRen.Extensibility.Printing
{
    /// <summary>Printer settings of a document; the settings objects are made on first use.</summary>
    public sealed class Printer
    {
        private PrinterSettings _printerSettings;
        private System.Drawing.Printing.PageSettings _pageSettings;

        public string PrinterName { get; set; }
        public PrinterSettings PrinterSettings => _printerSettings ?? (_printerSettings = new PrinterSettings());
        public System.Drawing.Printing.PageSettings DefaultPageSettings => _pageSettings ?? (_pageSettings = new System.Drawing.Printing.PageSettings(PrinterSettings));

        public event PrintEventHandler EndPrint;
    }
}

namespace GrapeCity.QuaveRen.Export
{
    public interface IDocumentExport
    {
        void Export(SectionDocument document, Stream stream);
        void Export(SectionDocument document, IOutputHtml output, string pageRange);
    }
}

namespace GrapeCity.QuaveRen.Export.Html
{
    public enum HtmlOutputKind
    {
        HtmlPage,
        HtmlToc,
        HtmlFrame,
        ImagePng,
        ImageJpg
    }

    public sealed class HtmlOutputInfoArgs
    {
        public HtmlOutputInfoArgs(HtmlOutputKind outputKind, Stream outputStream)
        {
            OutputKind = outputKind;
            OutputStream = outputStream;
        }

        public HtmlOutputKind OutputKind { get; }
        public Stream OutputStream { get; }
    }

    /// <summary>Takes each output of an HTML export and returns the address it will have.</summary>
    public interface IOutputHtml
    {
        string OutputHtmlData(HtmlOutputInfoArgs info);
        void Finish();
    }

    /// <summary>Writes the pages' text rows as HTML, one block per page.</summary>
    public sealed class HtmlExport : GrapeCity.QuaveRen.Export.IDocumentExport
    {
        public bool IncludePageMargins { get; set; }

        public void Export(SectionDocument document, Stream stream)
        {
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                writer.WriteLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>");
                foreach (var page in document.Pages)
                {
                    writer.WriteLine(IncludePageMargins ? "<div class=\"page\" style=\"padding:0.5in\">" : "<div class=\"page\">");
                    foreach (var item in page.Items)
                        writer.WriteLine($"<p>{WebUtility.HtmlEncode(item.Text)}</p>");
                    writer.WriteLine("</div>");
                }
                writer.WriteLine("</body></html>");
            }
        }

        /// <summary>
        /// pageRange is ignored and every page goes into a single HtmlPage output, while the
        /// library's export writes only the pages in the range.
        /// </summary>
        public void Export(SectionDocument document, IOutputHtml output, string pageRange)
        {
            using (var stream = new MemoryStream())
            {
                Export(document, stream);
                output.OutputHtmlData(new HtmlOutputInfoArgs(HtmlOutputKind.HtmlPage, stream));
            }
            output.Finish();
        }
    }
}
