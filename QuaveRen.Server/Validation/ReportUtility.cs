using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.SectionReportModel;
using GrapeCity.Enterprise.Data.DataEngine;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using TeslaDb.Common;
using ReportParameter = GrapeCity.QuaveRen.PageReportModel.ReportParameter;

namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// Utility methods for report resources.
    /// </summary>
    public static class ReportUtility
    {
        /// <summary>
        /// Expected DataProvider value for a report bound to a semantic model; compared
        /// case-sensitively.
        /// </summary>
        private const String SemanticDataProviderName = "SemanticDP";
        private const String InitialCatalogOption = "Initial Catalog";
        private const String VersionOption = "Version";

        /// <summary>
        /// Gets report style targets from style bytes.
        /// </summary>
        /// <param name="styleBytes">Array of bytes containing XML file content.</param>
        public static String[] GetReportStyleTargets(Byte[] styleBytes)
        {
            List<String> styleTargets = new List<String>();
            using (MemoryStream ms = new MemoryStream(styleBytes))
            using (XmlReader xmlReader = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                // DTDs are prohibited and no resolver is set, so any DOCTYPE makes Load throw and
                // no external resource is ever fetched while parsing uploaded bytes.
                XDocument styleXDoc = XDocument.Load(xmlReader);
                if (styleXDoc.Root != null)
                {
                    // Only direct children of the root are read. A child without TargetType is
                    // skipped, and duplicates are kept in document order, so an empty root gives
                    // an empty array.
                    styleTargets.AddRange(styleXDoc.Root.Elements()
                        .Select((style) => style.Attribute("TargetType"))
                        .Where((xAttribute) => xAttribute != null).Select((xAttribute) => xAttribute.Value));
                }
            }
            return styleTargets.ToArray();
        }

        /// <summary>
        /// Resolves ID of a theme used by report
        /// </summary>
        public static String ResolveThemeId(XDocument doc)
        {
            // A missing Theme property or an invalid link both give null, so callers cannot tell
            // the two apart.
            var themeLink = GetCustomProperty(doc, "Theme");
            if (themeLink == null)
            {
                return null;
            }
            var link = ResourceLink.Resolve(themeLink);
            return !link.IsValid ? null : link.Id;
        }

        /// <summary>
        /// Validates connection string, used to connect to DDM
        /// </summary>
        /// <param name="connectionString">The value of ConnectString element in DDR</param>
        public static Boolean ValidateConnectionString(String connectionString)
        {
            Guid modelId;
            Int32 modelVersion;
            return TryParseConnectionString(connectionString, out modelId, out modelVersion);
        }

        /// <summary>
        /// Resolves model from report file
        /// </summary>
        /// <param name="resource">Report file</param>
        /// <param name="modelId">ID of referenced model</param>
        /// <param name="modelVersion">version of referenced model</param>
        /// <returns><c>True</c> if report contains DDM connection string, <c>False</c> otherwise</returns>
        public static Boolean ResolveModel(Stream resource, out Guid modelId, out Int32 modelVersion)
        {
            // Outputs are reset first, so every false return leaves Guid.Empty and 0.
            modelId = Guid.Empty;
            modelVersion = 0;
            if (resource == null)
            {
                return false;
            }
            try
            {
                using (var reader = XmlReader.Create(resource))
                {
                    // Only the first DataSource under the first DataSources is examined.
                    // ReadToDescendant stays inside the current element, so a DataSources outside
                    // Report is never reached.
                    if (!reader.ReadToFollowing("Report") || !reader.ReadToDescendant("DataSources") || !reader.ReadToDescendant("DataSource") || !reader.ReadToDescendant("ConnectionProperties"))
                        return false;
                    // ReadSubtree limits the scan to the ConnectionProperties element, so later
                    // data sources cannot leak into the result.
                    return ResolveModel(reader.ReadSubtree(), ref modelId, ref modelVersion);
                }
            }
            catch
            {
                // errors may happen even in valid report due to namespaces
                return false;
            }
        }
        
        /// <summary>
        /// Resolves model from report file
        /// </summary>
        /// <param name="reader">Contains &lt;ConnectionProperties&gt; element</param>
        /// <param name="modelId">ID of referenced model</param>
        /// <param name="modelVersion">version of referenced model</param>
        /// <returns><c>True</c> if report contains DDM connection string, <c>False</c> otherwise</returns>
        private static Boolean ResolveModel(XmlReader reader, ref Guid modelId, ref Int32 modelVersion)
        {
            var isSemanticDataProvider = false;
            var connectionString = String.Empty;
            // ReadElementString already leaves the reader on the next node. If that node is an
            // element, it is processed without an extra Read, which would otherwise skip it.
            while (reader.NodeType == XmlNodeType.Element || reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                    continue;
                switch (reader.Name)
                {
                    case "DataProvider":
                        // A later DataProvider overrides an earlier one. If the element has child
                        // elements, ReadElementString throws, and the outer catch turns that into
                        // false.
                        isSemanticDataProvider = SemanticDataProviderName == reader.ReadElementString();
                        break;
                    case "ConnectString":
                        connectionString = reader.ReadElementString();
                        break;
                    default:
                        reader.Read();
                        break;
                }
            }

            // All three are required: the semantic provider, a non-empty connect string, and both
            // keys parsing.
            return isSemanticDataProvider && !String.IsNullOrEmpty(connectionString) && TryParseConnectionString(connectionString, out modelId, out modelVersion);
        }

        /// <summary>
        /// Parses connection string, used to connect to DDM
        /// </summary>
        /// <param name="connectionString">The value of ConnectString element in DDR</param>
        /// <param name="modelId">ID of referenced model</param>
        /// <param name="modelVersion">version of referenced model</param>
        private static Boolean TryParseConnectionString(String connectionString, out Guid modelId, out Int32 modelVersion)
        {
            modelId = Guid.Empty;
            modelVersion = 0;

            var catalog = String.Empty;
            var version = String.Empty;
            // For example, "Initial Catalog = {guid} ; Version= 3" gives catalog "{guid}" and
            // version "3". Keys are trimmed and compared case-insensitively, and the last
            // occurrence wins. A segment that does not split into exactly two non-empty parts is
            // ignored.
            foreach (var segment in Split(connectionString, ';'))
            {
                var keyValue = Split(segment, '=');
                if (keyValue.Length != 2)
                    continue;

                var key = keyValue[0].Trim();
                if (String.Compare(key, InitialCatalogOption, true) == 0)
                    catalog = keyValue[1];
                else if (String.Compare(key, VersionOption, true) == 0)
                    version = keyValue[1];
            }
            if (String.IsNullOrEmpty(catalog) || String.IsNullOrEmpty(version))
                return false;

            try
            {
                // If either the GUID or the version fails to parse, the whole string is rejected.
                Guid semanticModelId = new Guid(catalog);
                Int32 semanticModelVersion = Int32.Parse(version);

                // Outputs are assigned only after both parses succeed, so a failure leaves
                // Guid.Empty and 0.
                modelId = semanticModelId;
                modelVersion = semanticModelVersion;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static String[] Split(String value, Char separator)
        {
            // Empty pieces are dropped and each piece is trimmed. For example, ";;a = b;" gives
            // ["a = b"].
            var result = value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < result.Length; i++)
                result[i] = result[i].Trim();
            return result;
        }

        /// <summary>
        /// Determines if the resource is parametrized.
        /// </summary>
        /// <param name="type">Type of the resource.</param>
        /// <param name="resource">Report resource.</param>
        /// <param name="session">TeslaDb session used to find MasterReport resources, ignored if <c>resource</c> is neither <c>StrikerReport</c> nor <c>SemanticReport</c>.</param>
        /// <returns>True if there is a top-level UI ReportParameter to be provided.</returns>
        /// <exception cref="System.NotSupportedException">Unsupported resource type.</exception>
        /// <remarks>
        /// Assumes the session resources are labeled correctly, i.e. there is no StrikerReport resource with mime-type ActiveReport or vice versa.
        /// AssemblyReports is not a valid scenario.
        /// </remarks>
        public static Boolean IsParametrized(ResourceType type, Stream resource, IDocumentSession session = null)
        {
            // Semantic and Stryker reports share the page-report path. The session is only used
            // there, to locate master reports.
            switch (type)
            {
                case ResourceType.ActiveReport:
                    return IsArParametrized(resource);
                case ResourceType.SemanticReport:
                    return IsDdrParametrized(resource, session);
                case ResourceType.StrykerReport:
                    return IsDdrParametrized(resource, session);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Determines if the resource is parametrized.
        /// </summary>
        /// <param name="report">Report resource.</param>
        /// <returns><c>True</c>if contains at least one parameter fit for user input; otherwise <c>False</c>.</returns>
        public static Boolean IsPageReportParametrized(PageReport report)
        {
            // Hidden parameters are not counted, so a report whose parameters are all hidden is
            // not parametrized.
            return report.Report.ReportParameters.Cast<ReportParameter>().Any(param => !param.Hidden);
        }

        /// <summary>
        /// Determines if the Section Report is parametrized.
        /// </summary>
        /// <param name="report">Report resource.</param>
        /// <returns><c>True</c>if contains at least one parameter fit for user input; otherwise <c>False</c>.</returns>
        public static Boolean IsSectionReportParametrized(SectionReport report)
        {
            // When the parameter UI is off, the result is false even if parameters would prompt.
            return report.ShowParameterUI && report.Parameters.AtLeastOneNeedsPrompt();
        }

        /// <summary>
        /// Determines if the dual data region (semantic or striker) resource is parametrized.
        /// </summary>
        /// <param name="report">Report resource.</param>
        /// <param name="session">TeslaDb session used to find MasterReport resources.</param>
        /// <returns><c>True</c>if contains at least one parameter fit for user input; otherwise <c>False</c>.</returns>
        private static Boolean IsDdrParametrized(Stream report, IDocumentSession session)
        {
            // Disposing the StreamReader also closes the caller's stream.
            using (var sr = new StreamReader(report))
            {
                using (var pageReport = new PageReport())
                {
                    // The existing locator is wrapped so that master reports are looked up through
                    // the session before the default locator is used.
                    pageReport.ResourceLocator = new MasterReportLocator(pageReport.ResourceLocator, session);
                    try
                    {
                        pageReport.Load(sr);
                        return IsPageReportParametrized(pageReport);
                    }
                    catch (MasterReportNotFoundException ex)
                    {
                        // Only a missing master report is translated, into an ArsException with
                        // code "MasterReportNotFound" and the original message. Other load errors
                        // propagate unchanged.
                        throw RewrapMasterReportNotFoundException(ex);
                    }
                }
            }
        }

        private static Exception RewrapMasterReportNotFoundException(MasterReportNotFoundException ex)
        {
            return new Errors.ArsException("MasterReportNotFound", ex.Message);
        }

        /// <summary>
        /// Determines if the ActiveReport is parametrized.
        /// </summary>
        /// <param name="report">Report resource.</param>
        /// <returns><c>True</c>if contains at least one parameter fit for user input; otherwise <c>False</c>.</returns>
        private static Boolean IsArParametrized(Stream report)
        {
            // The thread's SynchronizationContext is captured before the section report is created
            // and restored in finally. Whatever loading sets on this thread does not outlive the
            // call, even when LoadLayout throws.
            var previousCtx = SynchronizationContext.Current;
            using (var sr = XmlReader.Create(report))
            {
                using (var section = new SectionReport())
                {
                    try
                    {
                        section.LoadLayout(sr);
                        return IsSectionReportParametrized(section);
                    }
                    finally
                    {
                        SynchronizationContext.SetSynchronizationContext(previousCtx);
                    }
                }
            }
        }

        /// <summary>
        /// Check whether report is master
        /// </summary>
        public static Boolean IsMaster(XDocument document)
        {
            var val = GetCustomProperty(document, "IsMaster");
            // A missing or non-boolean value counts as not master. TryParse accepts "true" in any
            // case.
            return Boolean.TryParse(val, out var isMaster) && isMaster;
        }


        /// <summary>
        /// Provides the access to report orientation extracted from resourse XML.
        /// </summary>
        /// <param name="document">XML with report resource.</param>
        /// <param name="type">Report engine type.</param>
        /// <returns>Report orientation value that extracted from the provided report resource.</returns>
        public static ReportOrientation ResolveOrientation(XDocument document, ReportEngineType type)
        {
            if (type == ReportEngineType.PageReport)
            {
                var val = GetCustomProperty(document, "PaperOrientation");
                // A missing, empty or unrecognised value falls back to Portrait. Matching ignores
                // case.
                return String.IsNullOrEmpty(val) || !Enum.TryParse(val, true, out ReportOrientation orientation) ?
                    ReportOrientation.Portrait : orientation;
            }

            // Section reports store the orientation as an integer attribute, converted with the
            // invariant culture. Only a value equal to PageOrientation.Landscape gives Landscape,
            // and any other number gives Portrait. A non-numeric value makes Convert.ToInt32
            // throw.
            return ((document.Root?.Element("PageSettings")?.Attribute("Orientation")?.Value)
                    .IfNotNull(val=>(PageOrientation)Convert.ToInt32(val, CultureInfo.InvariantCulture)) == PageOrientation.Landscape)
                       ? ReportOrientation.Landscape : ReportOrientation.Portrait;
        }


        /// <summary>
        /// Resolves ID of a semantic model used by report
        /// </summary>
        public static String ResolveModelId(XDocument document)
        {
            var modelId = GetCustomProperty(document, "_web_designer_model_id");
            // An empty value is reported as null, so callers only need a null check.
            return !String.IsNullOrEmpty(modelId) ? modelId : null;
        }

        /// <summary>
        /// Resolves version of a semantic model used by report
        /// </summary>
        public static Int32 ResolveModelVersion(XDocument document)
        {
            int version;
            var versionString = GetCustomProperty(document, "_web_designer_model_version") ?? String.Empty;
            // A missing or unparsable version gives 0, the same value ResolveModel reports on
            // failure.
            return !Int32.TryParse(versionString, out version) ? 0 : version;
        }

        /// <summary>
        /// Check whether report is statically laid out
        /// </summary>
        public static Boolean IsCpl(XDocument document)
        {
            if (document.Root == null)
            {
                return false;
            }

            // XPath 1.0 has no default namespace, so the report's default namespace is bound to
            // the "ns" prefix. Unprefixed names would only match elements with no namespace.
            var ns = document.Root.GetDefaultNamespace();
            var nsResolver = new XmlNamespaceManager(new NameTable());
            nsResolver.AddNamespace("ns", ns.NamespaceName);

            var items = document.XPathSelectElement("/ns:Report/ns:Body/ns:ReportItems", nsResolver);
            if (items == null)
            {
                // A report with no Body/ReportItems counts as statically laid out.
                return true;
            }

            // The result is false only when a FixedPage is a direct child of ReportItems.
            return items.XPathSelectElement("ns:FixedPage", nsResolver) == null;
        }

        /// <summary>
        /// Checks whether report has embedded data sources.
        /// </summary>
        public static Boolean HasEmbeddedDataSource(XDocument document)
        {
            if (document.Root == null)
            {
                return false;
            }

            var ns = document.Root.GetDefaultNamespace();
            var nsResolver = new XmlNamespaceManager(new NameTable());
            nsResolver.AddNamespace("ns", ns.NamespaceName);

            var items = document.XPathSelectElement("/ns:Report/ns:DataSources", nsResolver);
            // Only DataSource elements directly under Report/DataSources count. An empty
            // DataSources gives false.
            return items?.XPathSelectElement("ns:DataSource", nsResolver) != null;
        }


        /// <summary>
        /// Tells if a property value has an expression.
        /// </summary>
        /// <param name="value">The value in string format which needs to be verified.</param>
        public static Boolean IsExpression(string value)
        {
            return !ExpressionInfo.FromString(value).IsConstant;
        }

        /// <summary>
        /// Gets specified custom property from report.
        /// </summary>
        /// <param name="document">The XML document of the report.</param>
        /// <param name="name">The name of the custom property need to get.</param>
        /// <returns>The specified custom property value.</returns>
        private static String GetCustomProperty(XDocument document, String name)
        {
            if (document.Root == null)
            {
                return null;
            }

            var ns = document.Root.GetDefaultNamespace();
            var nsResolver = new XmlNamespaceManager(new NameTable());
            nsResolver.AddNamespace("ns", ns.NamespaceName);

            var properties = document.XPathSelectElement("/ns:Report/ns:CustomProperties", nsResolver);
            if (properties == null)
            {
                return null;
            }

            // The name is placed inside the XPath literal as is, so it must not contain an
            // apostrophe. The first matching CustomProperty wins, and its Value element must be in
            // the report's default namespace.
            var selector = String.Format("ns:CustomProperty[ns:Name[text()='{0}']]", name);
            var prop = properties.XPathSelectElement(selector, nsResolver);
            return prop.IfNotNull(p => p.Element(ns + "Value")).IfNotNull(v=>v.Value);
        }
    }
}
