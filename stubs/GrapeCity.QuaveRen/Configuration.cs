// Stand-in for the report engine (not the engine): the engine configuration. Its XML text:
//   <Configuration>
//     <Settings><Setting Name="UsePdfExportFilter" Value="false" /></Settings>
//     <Extensions>
//       <Render><Extension Name="CSV" Type="TypeName, AssemblyName">
//         <Settings><Setting Name="..." Value="..." Type="System.String" /></Settings></Extension></Render>
//       <Data><Extension Name="POSTGRESQL" Type="Npgsql.NpgsqlFactory, Npgsql" /></Data>
//     </Extensions>
//   </Configuration>
// Render extensions are IRenderingExtension types; data extensions are DataProviderFactory or
// ADO.NET DbProviderFactory types, named in reports by their Name.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GrapeCity.BI.Data.DataProviders;

namespace GrapeCity.QuaveRen.Configuration
{
    public interface IConfigurationProvider
    {
        string Content { get; }
    }

    /// <summary>
    /// The engine's own configuration: GrapeCity.QuaveRen.config in the application directory,
    /// or else the built-in one: this stand-in's renderers and the PostgreSQL and MySQL/MariaDB
    /// ADO.NET providers (loaded by name when a report uses them).
    /// </summary>
    public sealed class DefaultConfigurationProvider : IConfigurationProvider
    {
        private const string FileName = "GrapeCity.QuaveRen.config";

        internal const string BuiltIn =
            "<Configuration><Extensions><Render>" +
            "<Extension Name=\"CSV\" Type=\"GrapeCity.QuaveRen.Export.Csv.CsvRenderingExtension, GrapeCity.QuaveRen.v12\" />" +
            "<Extension Name=\"HTML\" Type=\"GrapeCity.QuaveRen.Export.Html.Page.HtmlRenderingExtension, GrapeCity.QuaveRen.v12\" />" +
            "</Render><Data>" +
            "<Extension Name=\"POSTGRESQL\" Type=\"Npgsql.NpgsqlFactory, Npgsql\" />" +
            "<Extension Name=\"MYSQL\" Type=\"MySql.Data.MySqlClient.MySqlClientFactory, MySql.Data\" />" +
            "</Data></Extensions></Configuration>";

        public string Content
        {
            get
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                return File.Exists(path) ? File.ReadAllText(path) : BuiltIn;
            }
        }
    }

    public sealed class ReportingConfiguration
    {
        public ReportingConfiguration(IConfigurationProvider provider)
        {
            var content = provider?.Content;
            var root = string.IsNullOrWhiteSpace(content) ? null : XDocument.Parse(content).Root;
            foreach (var setting in Children(Child(root, "Settings"), "Setting"))
                Settings[(string)setting.Attribute("Name")] = (string)setting.Attribute("Value");
            var extensions = Child(root, "Extensions");
            foreach (var e in Children(Child(extensions, "Render"), "Extension"))
            {
                var type = SplitType((string)e.Attribute("Type"));
                RenderingExtensions.Add(new RenderingExtensionInfo((string)e.Attribute("Name"), type.Item1, type.Item2,
                    Children(Child(e, "Settings"), "Setting").Select(s => new PropertyElement(
                        (string)s.Attribute("Name"), (string)s.Attribute("Value"), (string)s.Attribute("Type"))).ToList()));
            }
            foreach (var e in Children(Child(extensions, "Data"), "Extension"))
                DataProviders.Add(new DataProviderInfo((string)e.Attribute("Name"), (string)e.Attribute("Type")));
        }

        public NameValueCollection Settings { get; } = new NameValueCollection();

        public List<RenderingExtensionInfo> RenderingExtensions { get; } = new List<RenderingExtensionInfo>();

        public List<DataProviderInfo> DataProviders { get; } = new List<DataProviderInfo>();

        /// <summary>"TypeName, AssemblyName" gives its two parts; the assembly part keeps version and key.</summary>
        private static Tuple<string, string> SplitType(string type)
        {
            var comma = (type ?? string.Empty).IndexOf(',');
            return comma < 0
                ? Tuple.Create(type, typeof(ReportingConfiguration).Assembly.FullName)
                : Tuple.Create(type.Substring(0, comma).Trim(), type.Substring(comma + 1).Trim());
        }

        private static XElement Child(XElement parent, string name) =>
            parent?.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

        private static IEnumerable<XElement> Children(XElement parent, string name) =>
            parent == null ? Enumerable.Empty<XElement>()
                : parent.Elements().Where(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class RenderingExtensionInfo
    {
        public RenderingExtensionInfo(string menuName, string typeName, string assemblyName, IList<PropertyElement> settings)
        {
            MenuName = menuName;
            TypeName = typeName;
            AssemblyName = assemblyName;
            Settings = settings;
        }

        public string MenuName { get; }
        public string TypeName { get; }
        public string AssemblyName { get; }
        public IList<PropertyElement> Settings { get; }
    }

    /// <summary>One setting of an extension: property name, value text and value type name.</summary>
    public sealed class PropertyElement
    {
        public PropertyElement(string property, string value, string type)
        {
            Property = property;
            Value = value;
            Type = type;
        }

        public string Property { get; }
        public string Value { get; }
        public string Type { get; }
    }
}
