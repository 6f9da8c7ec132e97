// Stand-in for the report engine (not the engine): the page report definition model and its
// reading from the RDL-like XML (Report/DataSources/DataSource/ConnectionProperties,
// DataSets/DataSet/Query, ReportParameters/ReportParameter, CustomProperties, Body/ReportItems).
// Elements are matched by local name, whatever the namespace; anything else is ignored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Extensibility.Definition.Components;

namespace GrapeCity.QuaveRen.PageReportModel
{
    public sealed class Report
    {
        public string Name { get; set; }
        public ExpressionInfo Language { get; set; }
        public CustomPropertyCollection CustomProperties { get; } = new CustomPropertyCollection();
        public List<CodeClass> Classes { get; } = new List<CodeClass>();
        public List<DataSource> DataSources { get; } = new List<DataSource>();
        public List<DataSet> DataSets { get; } = new List<DataSet>();
        public List<ReportParameter> ReportParameters { get; } = new List<ReportParameter>();
        public Body Body { get; set; } = new Body();
        public PageHeaderFooter PageFooter { get; set; }
        public Length PageWidth { get; set; }
        public Length LeftMargin { get; set; }
        public Length RightMargin { get; set; }

        public PaperOrientation PaperOrientation
        {
            get
            {
                var value = CustomProperties["PaperOrientation"]?.Value;
                return value != null && Enum.TryParse((string)value, true, out PaperOrientation orientation)
                    ? orientation : PaperOrientation.Portrait;
            }
        }

        internal static Report FromXml(XDocument document)
        {
            var root = document.Root;
            if (root == null || root.Name.LocalName != "Report")
                throw new InvalidReportDefinitionException("The report definition has no Report element.", ReportProcessingError.InvalidDefinition);
            var report = new Report
            {
                Name = (string)root.Attribute("Name") ?? Xml.Text(root, "Name"),
                Language = Xml.Text(root, "Language"),
                PageWidth = new Length(Xml.Text(root, "PageWidth") ?? Xml.Text(Xml.Child(root, "Page"), "PageWidth")),
                LeftMargin = new Length(Xml.Text(root, "LeftMargin") ?? Xml.Text(Xml.Child(root, "Page"), "LeftMargin")),
                RightMargin = new Length(Xml.Text(root, "RightMargin") ?? Xml.Text(Xml.Child(root, "Page"), "RightMargin"))
            };
            foreach (var e in Xml.Children(Xml.Child(root, "CustomProperties"), "CustomProperty"))
                report.CustomProperties.Add(new CustomProperty { Name = Xml.Text(e, "Name"), Value = Xml.Text(e, "Value") });
            foreach (var e in Xml.Children(Xml.Child(root, "Body"), "ReportItems").SelectMany(x => x.Elements()))
                report.Body.ReportItems.Add(e.Name.LocalName == "FixedPage" ? new FixedPage() : new ReportItem());
            foreach (var e in Xml.Children(Xml.Child(root, "DataSources"), "DataSource"))
                report.DataSources.Add(DataSource.FromXml(e));
            foreach (var e in Xml.Children(Xml.Child(root, "DataSets"), "DataSet"))
            {
                var query = Xml.Child(e, "Query");
                var dataSet = new DataSet { Name = (string)e.Attribute("Name"), Query = query == null ? null : new Query
                {
                    DataSourceName = Xml.Text(query, "DataSourceName"),
                    CommandText = Xml.Text(query, "CommandText"),
                    CommandType = Xml.Text(query, "CommandType")
                } };
                foreach (var p in Xml.Children(Xml.Child(query, "QueryParameters"), "QueryParameter"))
                    dataSet.Query.QueryParameters.Add(new QueryParameter { Name = (string)p.Attribute("Name"), Value = Xml.Text(p, "Value") });
                report.DataSets.Add(dataSet);
            }
            foreach (var e in Xml.Children(Xml.Child(root, "ReportParameters"), "ReportParameter"))
                report.ReportParameters.Add(ReportParameter.FromXml(e));
            return report;
        }
    }

    public sealed class CustomProperty
    {
        public string Name { get; set; }
        public ExpressionInfo Value { get; set; }
    }

    public sealed class CustomPropertyCollection : List<CustomProperty>
    {
        public CustomProperty this[string name] => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Body
    {
        public List<ReportItem> ReportItems { get; } = new List<ReportItem>();
    }

    public class ReportItem
    {
        public string Name { get; set; }
    }

    public sealed class FixedPage : ReportItem
    {
    }

    public sealed class TextBox : ReportItem
    {
        public ExpressionInfo Value { get; set; }
        public Length Left { get; set; }
        public Length Top { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public Style Style { get; } = new Style();
    }

    public sealed class Style
    {
        public ExpressionInfo Color { get; set; }
        public ExpressionInfo FontFamily { get; set; }
        public ExpressionInfo FontSize { get; set; }
    }

    public sealed class PageHeaderFooter
    {
        public Length Height { get; set; }
        public bool PrintOnFirstPage { get; set; }
        public bool PrintOnLastPage { get; set; }
        public List<ReportItem> ReportItems { get; } = new List<ReportItem>();
    }

    public enum PaperOrientation
    {
        Portrait,
        Landscape
    }

    public sealed class DataSource
    {
        public string Name { get; set; }
        public ConnectionProperties ConnectionProperties { get; set; }
        /// <summary>A shared data source, read through the report's resource locator.</summary>
        public string DataSourceReference { get; set; }

        internal static DataSource FromXml(XElement e)
        {
            return new DataSource
            {
                Name = (string)e.Attribute("Name"),
                ConnectionProperties = ConnectionProperties.FromXml(Xml.Child(e, "ConnectionProperties")),
                DataSourceReference = Xml.Text(e, "DataSourceReference")
            };
        }
    }

    public sealed class ConnectionProperties
    {
        public string DataProvider { get; set; }
        public ExpressionInfo ConnectString { get; set; }
        public bool IntegratedSecurity { get; set; }
        public string Prompt { get; set; }

        internal static ConnectionProperties FromXml(XElement e)
        {
            if (e == null)
                return null;
            return new ConnectionProperties
            {
                DataProvider = Xml.Text(e, "DataProvider") ?? Xml.Text(e, "Extension"),
                ConnectString = Xml.Text(e, "ConnectString"),
                IntegratedSecurity = string.Equals(Xml.Text(e, "IntegratedSecurity"), "true", StringComparison.OrdinalIgnoreCase),
                Prompt = Xml.Text(e, "Prompt")
            };
        }
    }

    public interface IDataSet
    {
        string Name { get; }
        Query Query { get; }
    }

    public sealed class DataSet : IDataSet
    {
        public string Name { get; set; }
        public Query Query { get; set; }
    }

    public sealed class Query
    {
        public string DataSourceName { get; set; }
        public string CommandText { get; set; }
        /// <summary>"Text" (default) or "StoredProcedure".</summary>
        public string CommandType { get; set; }
        public List<QueryParameter> QueryParameters { get; } = new List<QueryParameter>();
    }

    public sealed class QueryParameter
    {
        public string Name { get; set; }
        public ExpressionInfo Value { get; set; }
    }

    public sealed class ReportParameter
    {
        public string Name { get; set; }
        public ReportParameterDataType DataType { get; set; }
        public string Prompt { get; set; }
        public bool Nullable { get; set; }
        public bool AllowBlank { get; set; }
        public bool MultiValue { get; set; }
        public bool Multiline { get; set; }
        public bool Hidden { get; set; }
        public bool DateOnly { get; set; }
        public ExpressionInfo SelectAllValue { get; set; }
        public ValidValues ValidValues { get; } = new ValidValues();
        public DefaultValue DefaultValue { get; } = new DefaultValue();

        internal static ReportParameter FromXml(XElement e)
        {
            var parameter = new ReportParameter
            {
                Name = (string)e.Attribute("Name"),
                DataType = Enum.TryParse(Xml.Text(e, "DataType"), true, out ReportParameterDataType type) ? type : ReportParameterDataType.String,
                Prompt = Xml.Text(e, "Prompt"),
                Nullable = Xml.Flag(e, "Nullable"),
                AllowBlank = Xml.Flag(e, "AllowBlank"),
                MultiValue = Xml.Flag(e, "MultiValue"),
                Multiline = Xml.Flag(e, "Multiline"),
                Hidden = Xml.Flag(e, "Hidden"),
                DateOnly = Xml.Flag(e, "DateOnly"),
                SelectAllValue = Xml.Text(e, "SelectAllValue")
            };
            var valid = Xml.Child(e, "ValidValues");
            parameter.ValidValues.DataSetReference = DataSetReference.FromXml(Xml.Child(valid, "DataSetReference"));
            foreach (var v in Xml.Children(Xml.Child(valid, "ParameterValues"), "ParameterValue"))
                parameter.ValidValues.ParameterValues.Add(new ValidValue { Value = Xml.Text(v, "Value"), Label = Xml.Text(v, "Label") });
            var defaults = Xml.Child(e, "DefaultValue");
            parameter.DefaultValue.DataSetReference = DataSetReference.FromXml(Xml.Child(defaults, "DataSetReference"));
            foreach (var v in Xml.Children(Xml.Child(defaults, "Values"), "Value"))
                parameter.DefaultValue.Values.Add(v.Value);
            return parameter;
        }
    }

    public sealed class ValidValues
    {
        public DataSetReference DataSetReference { get; set; }
        public List<ValidValue> ParameterValues { get; } = new List<ValidValue>();
    }

    public sealed class ValidValue
    {
        public ExpressionInfo Value { get; set; }
        public ExpressionInfo Label { get; set; }
    }

    public sealed class DefaultValue
    {
        public DataSetReference DataSetReference { get; set; }
        public List<ExpressionInfo> Values { get; } = new List<ExpressionInfo>();
    }

    public sealed class DataSetReference
    {
        public string DataSetName { get; set; }
        public string ValueField { get; set; }
        public string LabelField { get; set; }

        internal static DataSetReference FromXml(XElement e)
        {
            return e == null ? null : new DataSetReference
            {
                DataSetName = Xml.Text(e, "DataSetName"),
                ValueField = Xml.Text(e, "ValueField"),
                LabelField = Xml.Text(e, "LabelField")
            };
        }
    }

    internal static class Xml
    {
        public static XElement Child(XElement parent, string name) =>
            parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

        public static IEnumerable<XElement> Children(XElement parent, string name) =>
            parent == null ? Enumerable.Empty<XElement>() : parent.Elements().Where(e => e.Name.LocalName == name);

        public static string Text(XElement parent, string name) => Child(parent, name)?.Value;

        public static bool Flag(XElement parent, string name) =>
            string.Equals(Text(parent, name), "true", StringComparison.OrdinalIgnoreCase);
    }
}
