/*
 * Inspects uploaded resource bytes (themes, styles, data models, data sources, images, code-based
 * assemblies and report definitions) and turns each one into a descriptor object. Content that
 * cannot be parsed or classified is rejected with a ValidationException that carries a fatal
 * ValidationResult. DescribeStyle is the exception: it returns null for such content. XML loaders
 * set XmlResolver to null so that no external resources are fetched while parsing. GetNodeValue
 * normalises missing or empty nodes to null for every XPath lookup.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using TeslaDb.Common;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Validation.Resources;
using QuaveRen.Server.Validation.Servicing;

namespace QuaveRen.Server.Validation.Describe
{
    public static class DescribeImpl
    {
        #region Utilities

        /// <summary>
        /// The report namespaces let DescribeReport accept a root Report element only in a known
        /// RDL schema. SemanticModel identifies model files, and Theme is the namespace mapped to
        /// the "dd" prefix when themes are read.
        /// </summary>
        private static class XmlNamespaces
        {
            public const string Rdl2003 = "http://schemas.microsoft.com/sqlserver/reporting/2003/10/reportdefinition";
            public const string Rdl2005 = "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition";
            public const string Rdl2010 = "http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition";
            public const string Rdl2016 = "http://schemas.microsoft.com/sqlserver/reporting/2016/01/reportdefinition";

            public const string SemanticModel = "http://www.vendor.example/schemas/2008/9/semanticmodeling";
            public const string Style = "http://www.datadynamics.com/sidewinder/style";
            public const string Theme = "http://www.datadynamics.com/sidewinder/theme";

            /// <summary>
            /// Ordinal comparison means a namespace that differs only in case is not recognised as
            /// RDL.
            /// </summary>
            public static readonly HashSet<string> RdlNamespaces = new HashSet<string>(
                new []{Rdl2003, Rdl2005, Rdl2010, Rdl2016},
                StringComparer.Ordinal);
        }
        #endregion

        /// <summary>
        /// Each theme value is read from a fixed path such as /dd:Theme/dd:Colors/Accent1. A
        /// missing or empty element leaves that property null instead of failing, so only malformed
        /// XML is rejected.
        /// </summary>
        public static Theme DescribeTheme(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                var document = new XmlDocument();
                document.XmlResolver = null;
                var nsmanager = new XmlNamespaceManager(document.NameTable);
                nsmanager.AddNamespace("dd", XmlNamespaces.Theme);

                try
                {
                    document.Load(stream);
                }
                catch (XmlException e)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownThemeContent + ' ' + e.Message));
                }
                
                Func<string, string> ResolveElementValue = (element) =>
                {
                    var s = string.Format("/dd:{0}/dd:{1}/dd:{2}", "Theme", "Colors", element);
                    return GetNodeValue(document.SelectSingleNode(s, nsmanager));
                };

                var theme = new Theme
                {
                    Dark1 = ResolveElementValue("Dark1"),
                    Dark2 = ResolveElementValue("Dark2"),
                    Light1 = ResolveElementValue("Light1"),
                    Light2 = ResolveElementValue("Light2"),
                    Accent1 = ResolveElementValue("Accent1"),
                    Accent2 = ResolveElementValue("Accent2"),
                    Accent3 = ResolveElementValue("Accent3"),
                    Accent4 = ResolveElementValue("Accent4"),
                    Accent5 = ResolveElementValue("Accent5"),
                    Accent6 = ResolveElementValue("Accent6")
                };

                var fontNode = document.SelectSingleNode(string.Format("/dd:{0}/dd:{1}/dd:{2}", "Theme", "Fonts", "MajorFont"), nsmanager);
                // A font element is read only when it has children, so an empty MajorFont element
                // leaves all four font properties null.
                if (fontNode != null && fontNode.HasChildNodes)
                {
                    theme.MajorFontFamily = GetNodeValue(fontNode.SelectSingleNode("dd:Family", nsmanager));
                    theme.MajorFontSize = GetNodeValue(fontNode.SelectSingleNode("dd:Size", nsmanager));
                    theme.MajorFontStyle = GetNodeValue(fontNode.SelectSingleNode("dd:Style", nsmanager));
                    theme.MajorFontWeight = GetNodeValue(fontNode.SelectSingleNode("dd:Weight", nsmanager));
                }

                fontNode = document.SelectSingleNode(string.Format("/dd:{0}/dd:{1}/dd:{2}", "Theme", "Fonts", "MinorFont"), nsmanager);
                if (fontNode != null && fontNode.HasChildNodes)
                {
                    theme.MinorFontFamily = GetNodeValue(fontNode.SelectSingleNode("dd:Family", nsmanager));
                    theme.MinorFontSize = GetNodeValue(fontNode.SelectSingleNode("dd:Size", nsmanager));
                    theme.MinorFontStyle = GetNodeValue(fontNode.SelectSingleNode("dd:Style", nsmanager));
                    theme.MinorFontWeight = GetNodeValue(fontNode.SelectSingleNode("dd:Weight", nsmanager));
                }

                return theme;
            }
        }

        /// <summary>
        /// Checks only that the bytes are well-formed XML. Any parse failure returns null rather
        /// than throwing, and valid XML yields an empty ReportStyle with no values taken from the
        /// content.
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
        /// The model identifier comes from the root element's ID attribute. Malformed XML, a root
        /// that is not an element, a SemanticModel root without ID, and a root in any other
        /// namespace (null id) are all reported as UnknownModelContent.
        /// </summary>
        public static Model DescribeDataModel(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (var stream = new MemoryStream(data))
            {
                string modelId;
                try
                {
                    modelId = ResolveModelId(stream);
                }
                catch (XmlException e)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownModelContent + ' ' + e.Message,
                        SystemMessageIds.UnknownModelContent));
                }
                catch (ArgumentException)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownModelContent, SystemMessageIds.UnknownModelContent));
                }
                
                if (modelId == null)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownModelContent, SystemMessageIds.UnknownModelContent));
                }

                return new Model {Id = modelId};
            }
        }

        /// <summary>
        /// The XPath paths use no prefix, so they match only elements outside any namespace. When
        /// ConnectionProperties is absent or empty, the returned DataSource keeps null
        /// ConnectionProperties.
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
                catch (XmlException e)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownDataSourceContent + ' ' + e.Message));
                }

                var dataSource = new DataSource();
                var connectionProperties = document.SelectSingleNode("RptDataSource/ConnectionProperties", nsmanager);
                if (connectionProperties != null && connectionProperties.HasChildNodes)
                {
                    dataSource.ConnectionProperties = new ConnectionProperties();
                    dataSource.ConnectionProperties.DataProvider = 
                        GetNodeValue(connectionProperties.SelectSingleNode("DataProvider", nsmanager)
                        ?? connectionProperties.SelectSingleNode("Extension", nsmanager));
                    dataSource.ConnectionProperties.ConnectString = GetNodeValue(connectionProperties.SelectSingleNode("ConnectString", nsmanager));
                    bool integratedSecurity;
                    // IntegratedSecurity is set only when the text parses as a boolean such as
                    // "true" or "False". Missing or other text leaves the property at its default.
                    if (bool.TryParse(GetNodeValue(connectionProperties.SelectSingleNode("IntegratedSecurity", nsmanager)), out integratedSecurity))
                    {
                        dataSource.ConnectionProperties.IntegratedSecurity = integratedSecurity;
                    }
                    dataSource.ConnectionProperties.Prompt = GetNodeValue(connectionProperties.SelectSingleNode("Prompt", nsmanager));
                }

                return dataSource;
            }
        }

        /// <summary>
        /// Any exception from decoding becomes InvalidImageContent. A decoded image yields its MIME
        /// type and a PNG thumbnail scaled so that its longer side equals ThumbnailMaxSize.
        /// </summary>
        public static Image DescribeImage(byte[] content)
        {
            var result = new Image();
            System.Drawing.Image img;
            try
            {
                img = ImageUtils.CreateImage(content);
            }
            catch (Exception)
            {
                throw new ValidationException(ValidationResult.FatalError(SR.UnknownImageContent, SystemMessageIds.InvalidImageContent));
            }

            using (img)
            {
                result.MimeType = ImageUtils.GetMimeTypeFromRawFormat(img.RawFormat);
                using (var resultStream = new MemoryStream())
                {
                    var size = ImageUtils.GetThumbnailSize(img.Size, RestApi.ImageType.ThumbnailMaxSize);
                    img.GetThumbnailImage(size.Width, size.Height, null, IntPtr.Zero).Save(resultStream, ImageFormat.Png);
                    result.Thumbnail = resultStream.ToArray();                    
                }
            }

            return result;
        }

        public static AssemblyInfo DescribeAssembly(byte[] rawAssembly)
        {
            using (var verifier = new CodebasedReportsVerifier())
            {
                return verifier.ValidateAssembly(rawAssembly);
            }
        }

        #region Report description

        /// <summary>
        /// The root decides between Rdl (a Report element in a known RDL namespace) and FreeForm
        /// (QuaveRenLayout). A model reference found by ResolveModel then overrides either one
        /// with Semantic. If no type is found, the report is rejected with UnknownReportType.
        /// </summary>
        public static Report DescribeReport(byte[] data, IDocumentSession session = null)
        {
            XDocument xml;
            ReportType type = ReportType.Unknown;
            try
            {
                // Exceptions other than XmlException thrown here pass through unchanged.
                xml = XDocument.Load(new StreamReader(new MemoryStream(data)));
                if (xml.Root == null)
                {
                    throw new ValidationException(ValidationResult.FatalError(SR.UnknownReportContent + " Invalid report data."));
                }
            }
            catch (XmlException e)
            {
                throw new ValidationException(ValidationResult.FatalError(SR.UnknownReportContent + ' ' + e.Message));
            }

            // The root name alone sets the first guess. A Report element in an unknown namespace
            // falls through and stays Unknown.
            switch (xml.Root.Name.LocalName)
            {
                case "Report":
                    if (!XmlNamespaces.RdlNamespaces.Contains(xml.Root.Name.NamespaceName))
                    {
                        break;
                    }

                    type = ReportType.Rdl;
                    break;

                case "QuaveRenLayout":
                    type = ReportType.FreeForm;
                    break;
            }

            Guid modelId;
            int modelVersion;
            // ResolveModel reads its own stream over the same bytes, because the XDocument has
            // already consumed the first one.
            using (var dataStream = new MemoryStream(data))
            {
                if (ReportUtility.ResolveModel(dataStream, out modelId, out modelVersion))
                {
                    type = ReportType.Semantic;
                }
            }

            if (type == ReportType.Unknown)
            {
                throw new ValidationException(ValidationResult.FatalError(SR.UnknownReportContent,
                    SystemMessageIds.UnknownReportType));
            }

            // IsParametrized re-reads the raw bytes as the resource type mapped from the report
            // type.
            var report = new Report
            {
                Type = type,
                IsParametrized = type != ReportType.Unknown && ReportUtility.IsParametrized(ToResourceType(type), new MemoryStream(data), session),
            };

            if (type == ReportType.Rdl)
            {
                report.IsMaster = ReportUtility.IsMaster(xml);
                report.IsCpl = ReportUtility.IsCpl(xml);
                report.Orientation = ReportUtility.ResolveOrientation(xml, ReportEngineType.Stryker);
                report.ThemeId = (DocumentId)ReportUtility.ResolveThemeId(xml);
                report.HasEmbeddedDataSource = ReportUtility.HasEmbeddedDataSource(xml);
                report.ModelId = ReportUtility.ResolveModelId(xml);
                report.ModelVersion = ReportUtility.ResolveModelVersion(xml);
            }

            if (type == ReportType.Semantic)
            {
                report.ModelId = modelId.ToString();
                report.ModelVersion = modelVersion;
                report.ThemeId = (DocumentId)ReportUtility.ResolveThemeId(xml);
                report.Orientation = ReportUtility.ResolveOrientation(xml, ReportEngineType.Stryker);
            }

            if (type == ReportType.FreeForm)
            {
                report.Orientation = ReportUtility.ResolveOrientation(xml, ReportEngineType.QuaveRen8);
            }

            return report;
        }

        #endregion

        /// <summary>
        /// MoveToContent skips the declaration, comments and whitespace to the first content node,
        /// which must be an element. Only a SemanticModel root carrying an ID attribute yields a
        /// value. The first character of that attribute is dropped, so an ID of n characters
        /// returns n - 1. Roots in any other namespace return null.
        /// </summary>
        private static string ResolveModelId(Stream stream)
        {
            using (XmlReader reader = XmlReader.Create(stream))
            {
                if (reader.MoveToContent() != XmlNodeType.Element)
                {
                    throw new ArgumentException("Invalid model data.");
                }

                var ns = reader.NamespaceURI;

                if (ns == XmlNamespaces.SemanticModel)
                {
                    if (!reader.IsStartElement("SemanticModel", XmlNamespaces.SemanticModel) || !reader.MoveToAttribute("ID"))
                    {
                        throw new ArgumentException("Invalid semantic model data.");
                    }

                    return reader.Value.Substring(1);
                }

                return null;
            }
        }

        /// <summary>
        /// Unknown and any other unmapped report type throw, so callers must reject Unknown first.
        /// </summary>
        private static ResourceType ToResourceType(ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.FreeForm:
                    return ResourceType.ActiveReport;

                case ReportType.Rdl:
                    return ResourceType.StrykerReport;

                case ReportType.Semantic:
                    return ResourceType.SemanticReport;

                default:
                    throw new ArgumentOutOfRangeException("reportType");
            }
        }

        /// <summary>
        /// Empty text is treated the same as a missing node, so optional elements come back as null
        /// and never as "".
        /// </summary>
        private static string GetNodeValue(XmlNode node)
        {
            return node != null && !string.IsNullOrEmpty(node.InnerText) ? node.InnerText : null;
        }
    }
}
