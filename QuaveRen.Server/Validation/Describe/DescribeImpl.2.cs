/*
 * Inspects uploaded document bytes of several kinds (theme, style, data model, data source, image,
 * compiled assembly and report layout) and builds the metadata object for each. Content that
 * cannot be parsed or recognised is usually reported by throwing a ValidationException that
 * carries a fatal ValidationResult. DescribeStyle instead returns null, and DescribeAssembly hands
 * over to a verifier that reports problems inside the returned AssemblyInfo. XML helpers and the
 * namespace table at the end are shared across the methods.
 */
namespace QuaveRen.Server.Validation.Describe
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;
    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Errors;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Validation.Resources;
    using TeslaDb.Common;

    public static class DescribeImpl
    {
        /// <summary>
        /// Reads the ten theme colours and the major and minor font settings by XPath under the
        /// dd-prefixed theme namespace. A missing or empty element yields null for that property.
        /// </summary>
        public static Theme DescribeTheme(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                var document = new XmlDocument();
                // With no resolver set, DTDs and external entities referenced by the document are
                // not fetched while it loads.
                document.XmlResolver = null;
                var nsmanager = new XmlNamespaceManager(document.NameTable);
                nsmanager.AddNamespace("dd", "http://www.datadynamics.com/sidewinder/theme");

                try
                {
                    document.Load(stream);
                }
                catch (XmlException ex)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownThemeContent + " " + ex.Message));
                }

                // Builds paths such as /dd:Theme/dd:Colors/dd:Accent1. The root must be Theme in
                // the registered namespace, or every colour comes back null.
                Func<string, string> getColor = (string element) =>
                                                    {
                                                        var ex = string.Format("/dd:{0}/dd:{1}/dd:{2}", "Theme", "Colors", element);
                                                        var node = document.SelectSingleNode(ex, nsmanager);
                                                        var result = GetNodeValue(node);
                                                        return result;
                                                    };

                var theme = new Theme
                            {
                                Dark1 = getColor("Dark1"),
                                Dark2 = getColor("Dark2"),
                                Light1 = getColor("Light1"),
                                Light2 = getColor("Light2"),
                                Accent1 = getColor("Accent1"),
                                Accent2 = getColor("Accent2"),
                                Accent3 = getColor("Accent3"),
                                Accent4 = getColor("Accent4"),
                                Accent5 = getColor("Accent5"),
                                Accent6 = getColor("Accent6")
                            };

                var majorfont = document.SelectSingleNode(string.Format("/dd:{0}/dd:{1}/dd:{2}", "Theme", "Fonts", "MajorFont"), nsmanager);
                // The font block is read only when the element exists and has children. Otherwise
                // the theme's major font properties keep their defaults.
                if (majorfont != null && majorfont.HasChildNodes)
                {
                    theme.MajorFontFamily = GetNodeValue(majorfont.SelectSingleNode("dd:Family", nsmanager));
                    theme.MajorFontSize = GetNodeValue(majorfont.SelectSingleNode("dd:Size", nsmanager));
                    theme.MajorFontStyle = GetNodeValue(majorfont.SelectSingleNode("dd:Style", nsmanager));
                    theme.MajorFontWeight = GetNodeValue(majorfont.SelectSingleNode("dd:Weight", nsmanager));
                }

                var minorfont = document.SelectSingleNode(string.Format("/dd:{0}/dd:{1}/dd:{2}", "Theme", "Fonts", "MinorFont"), nsmanager);
                if (minorfont != null && minorfont.HasChildNodes)
                {
                    theme.MinorFontFamily = GetNodeValue(minorfont.SelectSingleNode("dd:Family", nsmanager));
                    theme.MinorFontSize = GetNodeValue(minorfont.SelectSingleNode("dd:Size", nsmanager));
                    theme.MinorFontStyle = GetNodeValue(minorfont.SelectSingleNode("dd:Style", nsmanager));
                    theme.MinorFontWeight = GetNodeValue(minorfont.SelectSingleNode("dd:Weight", nsmanager));
                }

                return theme;
            }
        }

        /// <summary>
        /// Only checks that the bytes parse as XML. Any parse failure returns null instead of
        /// throwing, and success returns an empty ReportStyle with nothing read from the document.
        /// </summary>
        public static ReportStyle DescribeStyle(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            try
            {
                XDocument.Load(new MemoryStream(data));
            }
            catch (Exception)
            {
                return null;
            }

            return new ReportStyle();
        }

        /// <summary>
        /// Maps both XML syntax errors and structural problems found by ResolveModelId to the same
        /// fatal UnknownModelContent error.
        /// </summary>
        public static Model DescribeDataModel(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (var stream = new MemoryStream(data))
            {
                string id;
                try
                {
                    id = ResolveModelId(stream);
                }
                catch (XmlException ex)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownModelContent + " " + ex.Message, "UnknownModelContent"));
                }
                catch (ArgumentException ex)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownModelContent + " " + ex.Message, "UnknownModelContent"));
                }

                // A null id means the root element is not in the semantic model namespace.
                if (id == null)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownModelContent, "UnknownModelContent"));
                }

                return new Model { Id = id };
            }
        }

        /// <summary>
        /// Uses unqualified paths, so the namespace manager stays empty and elements only match
        /// when they have no namespace. If ConnectionProperties is missing or empty, the returned
        /// DataSource has no ConnectionProperties object.
        /// </summary>
        public static DataSource DescribeDataSource(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                var document = new XmlDocument();
                document.XmlResolver = null;
                var nsmanager = new XmlNamespaceManager(document.NameTable);

                try
                {
                    document.Load(stream);
                }
                catch (XmlException ex)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownDataSourceContent + " " + ex.Message));
                }

                var dataSource = new DataSource();

                var connProps = document.SelectSingleNode("RptDataSource/ConnectionProperties", nsmanager);
                if (connProps != null && connProps.HasChildNodes)
                {
                    dataSource.ConnectionProperties = new ConnectionProperties();

                    // An Extension element is used as the provider when DataProvider is absent.
                    dataSource.ConnectionProperties.DataProvider = GetNodeValue(connProps.SelectSingleNode("DataProvider", nsmanager) ??
                                                                                connProps.SelectSingleNode("Extension", nsmanager));

                    dataSource.ConnectionProperties.ConnectString = GetNodeValue(connProps.SelectSingleNode("ConnectString", nsmanager));

                    bool intSecurity;
                    // bool.TryParse accepts only "true" or "false", case-insensitive. Any other or
                    // missing value leaves IntegratedSecurity at its default.
                    if (bool.TryParse(GetNodeValue(connProps.SelectSingleNode("IntegratedSecurity", nsmanager)), out intSecurity))
                    {
                        dataSource.ConnectionProperties.IntegratedSecurity = intSecurity;
                    }

                    dataSource.ConnectionProperties.Prompt = GetNodeValue(connProps.SelectSingleNode("Prompt", nsmanager));
                }

                return dataSource;
            }
        }

        /// <summary>
        /// Any failure to decode the bytes becomes a fatal InvalidImageContent error. On success,
        /// the MIME type comes from the decoded raw format.
        /// </summary>
        public static QuaveRen.Server.Documents.Image DescribeImage(byte[] content)
        {
            var image = new QuaveRen.Server.Documents.Image();

            System.Drawing.Image created;
            try
            {
                created = ImageUtils.CreateImage(content);
            }
            catch (Exception)
            {
                throw new ValidationException(ValidationResult.FatalError(SR.UnknownImageContent, "InvalidImageContent"));
            }

            using (var source = created)
            {
                image.MimeType = ImageUtils.GetMimeTypeFromRawFormat(source.RawFormat);

                using (var stream = new MemoryStream())
                {
                    // The thumbnail is sized by GetThumbnailSize from the source size and 64, and
                    // is always saved as PNG whatever the source format. The null callback and
                    // zero pointer are the values GetThumbnailImage requires when no abort
                    // callback is used.
                    var thumbnailSize = ImageUtils.GetThumbnailSize(source.Size, 64);
                    source.GetThumbnailImage(thumbnailSize.Width, thumbnailSize.Height, null, new IntPtr()).Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    image.Thumbnail = stream.ToArray();
                }
            }

            return image;
        }

        /// <summary>
        /// Hands the bytes to a CodebasedReportsVerifier and disposes it once the AssemblyInfo is
        /// returned.
        /// </summary>
        public static AssemblyInfo DescribeAssembly(byte[] rawAssembly)
        {
            using (var runner = new CodebasedReportsVerifier())
            {
                var result = runner.ValidateAssembly(rawAssembly);
                return result;
            }
        }

        /// <summary>
        /// Classifies the layout in three stages. It first checks the root element name.
        /// ReportUtility.ResolveModel, run over a fresh stream, then overrides that result with
        /// StrykerReport whenever it finds a model, even for an RDL root. Finally it fills the
        /// type-specific fields. The session is only passed through to the parameter check.
        /// </summary>
        public static Report DescribeReport(byte[] data, IDocumentSession session = null)
        {
            XDocument report;
            var type = ReportType.Unknown;
            try
            {
                report = XDocument.Load(new StreamReader(new MemoryStream(data)));
                if (report.Root == null)
                {
                    // This exception is not an XmlException, so it propagates unchanged past the
                    // catch below.
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownReportContent + " Invalid report data."));
                }
            }
            catch (XmlException ex)
            {
                throw new ValidationException(ValidationResult.FatalError(SR.UnknownReportContent + " " + ex.Message));
            }

            switch (report.Root.Name.LocalName)
            {
                // A Report root counts as RDL only in one of the four RDL namespaces. Any other
                // namespace leaves the type Unknown unless a model is found later.
                case "Report":
                    if (XmlNamespaces.RdlNamespaces.Contains(report.Root.Name.NamespaceName))
                    {
                        type = ReportType.RDL;
                    }

                    break;

                // Matched on local name alone, in any namespace.
                case "QuaveRenLayout":
                    type = ReportType.ActiveReport;

                    break;
            }

            Guid guid;
            int modelVersion;
            using (var stream = new MemoryStream(data))
            {
                if (ReportUtility.ResolveModel(stream, out guid, out modelVersion))
                {
                    type = ReportType.StrykerReport;
                }
            }

            if (type == ReportType.Unknown)
            {
                throw new ValidationException(ValidationResult.FatalError(SR.UnknownReportContent, "UnknownReportType"));
            }

            // The fresh stream is needed because the data is read once more for the parameter
            // check. ToResourceType maps the report type to the resource type that this check
            // expects.
            var result = new Report
                         {
                             Type = type,
                             IsParametrized = type != ReportType.Unknown && ReportUtility.IsParametrized(type.ToResourceType(), new MemoryStream(data), session)
                         };

            if (type == ReportType.RDL)
            {
                result.IsMaster = ReportUtility.IsMaster(report);
                result.IsCpl = ReportUtility.IsCpl(report);
                result.Orientation = ReportUtility.ResolveOrientation(report, ReportEngineType.RDL);
                result.ThemeId = (DocumentId)ReportUtility.ResolveThemeId(report);
                result.HasEmbeddedDataSource = ReportUtility.HasEmbeddedDataSource(report);
                result.ModelId = ReportUtility.ResolveModelId(report);
                result.ModelVersion = ReportUtility.ResolveModelVersion(report);
            }

            if (type == ReportType.StrykerReport)
            {
                result.ModelId = guid.ToString();
                result.ModelVersion = modelVersion;
                result.ThemeId = (DocumentId)ReportUtility.ResolveThemeId(report);
                result.Orientation = ReportUtility.ResolveOrientation(report, ReportEngineType.RDL);
            }

            if (type == ReportType.ActiveReport)
            {
                result.Orientation = ReportUtility.ResolveOrientation(report, ReportEngineType.ActiveReport);
            }

            return result;
        }

        /// <summary>
        /// Reads only the root element. Content that is not an element, or a semantic model root
        /// that is not SemanticModel or has no ID attribute, raises ArgumentException. Any other
        /// namespace gives null.
        /// </summary>
        private static string ResolveModelId(Stream stream)
        {
            string modelid;
            using (var reader = XmlReader.Create(stream))
            {
                if (reader.MoveToContent() != XmlNodeType.Element)
                {
                    throw new ArgumentException("Invalid model data.");
                }

                var ns = reader.NamespaceURI;
                switch (ns)
                {
                    case XmlNamespaces.SemanticModel:
                        if (!reader.IsStartElement("SemanticModel", XmlNamespaces.SemanticModel) || !reader.MoveToAttribute("ID"))
                        {
                            throw new ArgumentException("Invalid semantic model data.");
                        }

                        // Drops the first character of the ID: "a42" gives "42". An empty ID makes
                        // Substring throw ArgumentOutOfRangeException, which DescribeDataModel
                        // catches as an ArgumentException.
                        modelid = reader.Value.Substring(1);
                        break;

                    default:
                        modelid = null;
                        break;
                }
            }

            return modelid;
        }

        /// <summary>
        /// The mapping is not one-to-one by name: RDL maps to StrykerReport and StrykerReport maps
        /// to SemanticReport. Unknown throws.
        /// </summary>
        private static ResourceType ToResourceType(this ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.ActiveReport:
                    return ResourceType.ActiveReport;
                case ReportType.RDL:
                    return ResourceType.StrykerReport;
                case ReportType.StrykerReport:
                    return ResourceType.SemanticReport;
                default:
                    throw new ArgumentOutOfRangeException("reportType");
            }
        }

        /// <summary>
        /// Treats a missing node and an empty node the same way, returning null for both.
        /// </summary>
        private static string GetNodeValue(XmlNode node)
        {
            if (node != null && !string.IsNullOrEmpty(node.InnerText))
            {
                return node.InnerText;
            }

            return null;
        }

        private static class XmlNamespaces
        {
            public const string Rdl2003 = "http://schemas.microsoft.com/sqlserver/reporting/2003/10/reportdefinition";
            public const string Rdl2005 = "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition";
            public const string Rdl2010 = "http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition";
            public const string Rdl2016 = "http://schemas.microsoft.com/sqlserver/reporting/2016/01/reportdefinition";

            public const string SemanticModel = "http://www.datadynamics.com/schemas/2008/9/semanticmodeling";
            public const string Style = "http://www.datadynamics.com/sidewinder/style";
            public const string Theme = "http://www.datadynamics.com/sidewinder/theme";

            /// <summary>
            /// An ordinal set of the four RDL schema namespaces, used by DescribeReport to
            /// recognise an RDL root.
            /// </summary>
            public static readonly HashSet<string> RdlNamespaces = new HashSet<string>(StringComparer.Ordinal)
                                                                   {
                                                                       Rdl2003,
                                                                       Rdl2005,
                                                                       Rdl2010,
                                                                       Rdl2016
                                                                   };
        }
    }
}
