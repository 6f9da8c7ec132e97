using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Documents.ResourceModel;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Tools;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.Extensibility;
using GrapeCity.QuaveRen.PageReportModel;
using GrapeCity.QuaveRen.SectionReportModel;
using GrapeCity.QuaveRen.SectionReportModel.Buffer;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using TeslaDb.Common;

namespace QuaveRen.Server.Validation
{
	/// <summary>
	/// Provides methods for validation and processing report resource.
	/// </summary>
	public static class ReportUtility
	{
		#region Public Methods

		/// <summary>
		/// Extracts report style targets from byte array that represents report style.
		/// </summary>
		/// <param name="styleBytes"><see cref="Byte"/> array that represents report style.</param>
		/// <returns>An array of strings that represents targets of report style.</returns>
		public static string[] GetReportStyleTargets(byte[] styleBytes)
		{
		    List<string> styleTargets = new List<string>();
		    using (MemoryStream stream = new MemoryStream(styleBytes))
		    {
		        XDocument doc = XDocument.Load(stream);
		        if (doc.Root != null)
		        {
		            // Only direct children of the root are read; a child without a TargetType
		            // attribute is skipped, and duplicates are kept.
		            styleTargets.AddRange(
		                doc.Root.Elements()
		                    .Select(style => style.Attribute("TargetType"))
		                    .Where(xAttribute => xAttribute != null)
		                    .Select(xAttribute => xAttribute.Value));
		        }
		    }
		    return styleTargets.ToArray();
		}

		/// <summary>
		/// Tries to resolve theme id from a report <see cref="XDocument"/> instance.
		/// </summary>
		/// <param name="doc">An instance of <see cref="XDocument"/> class to inspect.</param>
		/// <returns>Theme id, or <c>null</c> if resource is not a report or there is no theme set.</returns>
		public static string ResolveThemeId(XDocument doc)
		{
			string themeResourceLink = GetCustomProperty(doc, "Theme");
			if (themeResourceLink == null)
				return null;

			var res = ResourceLink.Resolve(themeResourceLink);
			// A theme link that does not resolve to a valid resource is treated the same as no
			// theme.
			if (!res.IsValid)
				return null;

			return res.Id;
		}

		/// <summary>
		/// Validates TeslaDB connection string format of a semantic model.
		/// </summary>
		/// <param name="connectionString">The connection string to validate.</param>
		/// <returns><c>true</c> if connection string is valid, <c>false</c> otherwise.</returns>
		public static bool ValidateConnectionString(string connectionString)
		{
			Guid modelId;
			int modelVersion;
			return TryParseConnectionString(connectionString, out modelId, out modelVersion);
		}

		/// <summary>
		/// Resolves semantic model id and version from semantic data source stream.
		/// </summary>
		/// <param name="resource">The semantic data source stream.</param>
		/// <param name="modelId">Model id.</param>
		/// <param name="modelVersion">Model version.</param>
		/// <returns>true if semantic model id and its version are resolved, false otherwise.</returns>
		public static bool ResolveModel(Stream resource, out Guid modelId, out int modelVersion)
		{
			modelId = Guid.Empty;
			modelVersion = 0;
			if (resource == null)
			{
				return false;
			}
			try
			{
				using (XmlReader reader = XmlReader.Create(resource))
				{
					// Each ReadToDescendant only searches below the current node, so this chain
					// follows the first DataSource under Report/DataSources and requires a
					// ConnectionProperties element inside it.
					if (!reader.ReadToFollowing("Report") ||
						!reader.ReadToDescendant("DataSources") ||
						!reader.ReadToDescendant("DataSource") ||
						!reader.ReadToDescendant("ConnectionProperties"))
					{
						return false;
					}
					// The subtree reader confines the private overload to ConnectionProperties, so
					// its read-to-end loop cannot run into later data sources.
					XmlReader subTreeReader = reader.ReadSubtree();
					return ResolveModel(subTreeReader, out modelId, out modelVersion);
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Determines whether specified report requires input parameter values from user.
		/// Throws appropriate <see cref="ArsException"/> exception when resource cannot be loaded.
		/// </summary>
		/// <param name="type">The resource type of the document.</param>
		/// <param name="resource">The report document stream to validate.</param>
		/// <param name="session">Session used to get model data stream, specify <c>null</c> for completely cold server.</param>
		/// <returns><c>true</c> if report resource requires input parameter values from user, <c>false</c> otherwise.</returns>
		public static bool IsParametrized(ResourceType type, Stream resource, IDocumentSession session = null)
		{
			switch (type)
			{
				case ResourceType.ActiveReport:
					return IsArParametrized(resource);
				// Semantic and Stryker reports are both page reports and share the same check.
				case ResourceType.SemanticReport:
					return IsDdrParametrized(resource, session);
				case ResourceType.StrykerReport:
					return IsDdrParametrized(resource, session);
				default:
					throw new NotSupportedException();
			}
		}

		private static Exception RewrapMasterReportNotFoundException(MasterReportNotFoundException e)
		{
			var error = new ArsException("MasterReportNotFound", e.Message);
			return error;
		}

		/// <summary>
		/// Determines whether the .rdlx report is parameterized.
		/// </summary>
		/// <param name="report">The page report.</param>
		/// <remarks>
		/// If any of report's parameters does not <see cref="ReportParameter.Hidden">hide</see> itself, report is considered parameterized.
		/// </remarks>
		public static bool IsPageReportParametrized(PageReport report)
		{
		    // A report with only hidden parameters, or none, is not parameterized.
		    return report.Report.ReportParameters.Cast<ReportParameter>().Any(param => !param.Hidden);
		}

		/// <summary>
		/// Determines whether the section report is parameterized.
		/// </summary>
		/// <param name="report">The section report.</param>
		/// <remarks>
		/// If <see cref="SectionReport.ShowParameterUI">report is configured to show parameter UI</see>
		/// and report has <see cref="ReportParametersCollection.AtLeastOneNeedsPrompt">parameter prompts enabled</see>,
		/// report is considered parameterized.
		/// </remarks>
		public static bool IsSectionReportParametrized(SectionReport report)
		{
		    // Both conditions are required; prompts on their own do not make the report
		    // parameterized while the parameter UI is off.
		    return report.ShowParameterUI && report.Parameters.AtLeastOneNeedsPrompt();
		}

		/// <summary>
		/// Determines whether the report document is master page.
		/// </summary>
		/// <param name="document">The XML report document.</param>.
		/// <returns><c>true</c> if the specified document is master page, <c>false</c> otherwise.</returns>
		public static bool IsMaster(XDocument document)
		{
			string sVal = GetCustomProperty(document, "IsMaster");
			bool bRes;
			// Anything that bool.TryParse rejects, or a missing property, counts as not master.
			if ((sVal != null) && bool.TryParse(sVal, out bRes))
			{
				return bRes;
			}
			return false;
		}

		/// <summary>
		/// Resolves the target orientation of the report. 
		/// </summary>
		/// <param name="document">Report document.</param>
		/// <param name="type">Report engine type.</param>
		/// <returns></returns>
		public static ReportOrientation ResolveOrientation(XDocument document, ReportEngineType type)
		{
			if (type == ReportEngineType.PageReports)
			{
				ReportOrientation res;
				var paperOrientation = GetCustomProperty(document, "PaperOrientation");
				// A missing or unrecognised PaperOrientation custom property falls back to
				// portrait; the enum parse ignores case.
				if (string.IsNullOrEmpty(paperOrientation) ||
				    !Enum.TryParse(paperOrientation, true, out res))
				{
					return ReportOrientation.Portrait;
				}
				return res;
			}
			else
			{
				// Section layouts store orientation as an integer attribute cast to
				// PageOrientation; a missing attribute leaves the value null, which falls through
				// to portrait. A non-numeric value makes Convert.ToInt32 throw.
				var orientation = document.Root?.Element("PageSettings")?.Attribute("Orientation")?.Value?.IfNotNull(val =>
						 {
							 return (PageOrientation)Convert.ToInt32(val, CultureInfo.InvariantCulture);
						 });

				if (orientation == PageOrientation.Landscape)
				{
					return ReportOrientation.Landscape;
				}
				else //default value is portrait
				{
					return ReportOrientation.Portrait;
				}
			}
		}

		/// <summary>
		/// Resolves the id of the semantic model that the report was authored on. 
		/// </summary>
		/// <param name="document">Report document.</param>
		/// <returns></returns>
		public static string ResolveModelId(XDocument document)
		{
			var modelId = GetCustomProperty(document, "_web_designer_model_id");

		    // An empty property value is normalised to null so callers check for a single value.
		    return !string.IsNullOrEmpty(modelId) ? modelId : null;
		}

		/// <summary>
		/// Resolves the version of the semantic model that the report was authored on. 
		/// </summary>
		/// <param name="document">Report document.</param>
		/// <returns></returns>
		public static int ResolveModelVersion(XDocument document)
		{
			var modelVersion = GetCustomProperty(document, "_web_designer_model_version");

			int result = 0;
			// A missing or non-numeric version gives 0, the same value as an explicit "0".
			if (!int.TryParse(modelVersion ?? string.Empty, out result))
			{
				return 0;
			}
		    return result;
		}

		/// <summary>
		/// Determines whether document represents a continuous page-flow reports.
		/// </summary>
		/// <param name="document">Report document.</param>
		/// <returns><c>true</c> if document represents a continuous page-flow report, <c>false</c> otherwise.</returns>
		public static bool IsCpl(XDocument document)
		{
			if (document.Root == null)
			{
				return false;
			}
		    var ns = document.Root.GetDefaultNamespace();
			var nsm = new XmlNamespaceManager(new NameTable());
			nsm.AddNamespace("ns", ns.NamespaceName);

			var reportItemsEl = document.XPathSelectElement("/ns:Report/ns:Body/ns:ReportItems", nsm);
			if (reportItemsEl == null)
			{
				// A report without Body/ReportItems is treated as continuous page flow; it is
				// fixed page only when a FixedPage element sits directly under ReportItems.
				return true;
			}

			var fixedPageEl = reportItemsEl.XPathSelectElement("ns:FixedPage", nsm);

			return fixedPageEl == null;
		}

		/// <summary>
		/// Determines whether report has at least one DataSource element.
		/// </summary>
		/// <param name="document">Report document.</param>
		/// <returns><c>true</c> if document has embedded data source, <c>false</c> otherwise.</returns>
		public static bool HasEmbeddedDataSource(XDocument document)
		{
			if (document.Root == null)
			{
				return false;
			}
		    var ns = document.Root.GetDefaultNamespace();
			var nsm = new XmlNamespaceManager(new NameTable());
			nsm.AddNamespace("ns", ns.NamespaceName);

			var dataSourcesEl = document.XPathSelectElement("/ns:Report/ns:DataSources", nsm);
			if (dataSourcesEl == null)
			{
				return false;
			}

			// A DataSources element with no DataSource child does not count as an embedded data
			// source.
			var dataSourceEl = dataSourcesEl.XPathSelectElement("ns:DataSource", nsm);
			return dataSourceEl != null;
		}

		/// <summary>
		/// Checks only whether the <paramref name="value"/> is expression or not.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static bool IsExpression(string value)
		{
			return !ExpressionInfo.FromString(value).IsConstant;
		}

		#endregion

		#region Private Methods

		private static string GetCustomProperty(XDocument document, string name)
		{
			if (document.Root == null)
			{
				return null;
			}
		    // Report elements live in the root's default namespace, which XPath cannot match
		    // without a prefix, so it is bound to "ns".
		    var ns = document.Root.GetDefaultNamespace();
			var nsm = new XmlNamespaceManager(new NameTable());
			nsm.AddNamespace("ns", ns.NamespaceName);

			var customPropsEl = document.XPathSelectElement("/ns:Report/ns:CustomProperties", nsm);
			if (customPropsEl == null)
			{
				return null;
			}

			// The name is inserted into the XPath literal unescaped, so a name containing a single
			// quote breaks the expression; the names used here contain none.
			var propEl = customPropsEl.XPathSelectElement($"ns:CustomProperty[ns:Name[text()='{name}']]", nsm);
			if (propEl == null)
			{
				return null;
			}

			XElement valueEl = propEl.Element(ns + "Value");
			
			// Returns null when the property has no Value element; an empty Value element gives an
			// empty string.
			return valueEl?.IfNotNull(v => v.Value);
		}

		private static bool ResolveModel(XmlReader reader, out Guid modelId, out int modelVersion)
		{
			modelId = Guid.Empty;
			modelVersion = 0;
			bool isRelationalProvider = false;
			string connectionString = string.Empty;
			// The loop condition skips Read() while the reader already sits on an element, because
			// ReadElementString leaves it on the next node; an extra Read() there would step past
			// a sibling DataProvider or ConnectString element.
			while (reader.NodeType == XmlNodeType.Element || reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element)
				{
					switch (reader.Name)
					{
						case "DataProvider":
							// Only the SemanticDP provider counts; any other provider makes the
							// method return false even when the connect string parses.
							isRelationalProvider = SemanticDataProviderName == reader.ReadElementString();
							continue;
						case "ConnectString":
							connectionString = reader.ReadElementString();
							continue;
					}

					// Move to next XmlNodeType.Element
					reader.Read();
				}
			}
			// Both elements must be found in the ConnectionProperties subtree, and the connect
			// string must yield a Guid catalog and an integer version.
			return isRelationalProvider && !string.IsNullOrEmpty(connectionString) && TryParseConnectionString(connectionString, out modelId, out modelVersion);
		}

		#region Connection Test

		private const string SemanticDataProviderName = "SemanticDP";
		private const string InitialCatalogOption = "Initial Catalog";
		private const string VersionOption = "Version";

		private static bool TryParseConnectionString(string connectionString, out Guid modelId, out int modelVersion)
		{
			modelId = Guid.Empty;
			modelVersion = 0;
			string strModelId = string.Empty;
			string strModelVersion = string.Empty;
			// Entries are split on ';' and then '='; an entry whose value itself contains '='
			// yields more than two tokens and is skipped. Keys match case-insensitively, and a
			// later duplicate key overrides an earlier one.
			foreach (var entry in Split(connectionString, ';'))
			{
				// Example: "Initial Catalog = {guid}; Version=3" gives the tokens "Initial
				// Catalog" and "{guid}", then "Version" and "3".
				var tokens = Split(entry, '=');
				if (tokens.Length != 2)
				{
					continue;
				}
				var key = tokens[0]?.Trim();
				var value = tokens[1];
				if (string.Compare(key, InitialCatalogOption, true) == 0)
				{
					strModelId = value;
				}
				else if (string.Compare(key, VersionOption, true) == 0)
				{
					strModelVersion = value;
				}
			}

			if (string.IsNullOrEmpty(strModelId) || string.IsNullOrEmpty(strModelVersion))
			{
				return false;
			}

			// Only FormatException is caught; a version beyond the int range makes int.Parse throw
			// OverflowException, which reaches the caller.
			try
			{
				var guid = new Guid(strModelId);
				var version = int.Parse(strModelVersion);

				// The out values are assigned only after both parses succeed, so a failure leaves
				// them at Guid.Empty and 0.
				modelId = guid;
				modelVersion = version;
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}

		private static string[] Split(string value, char separator)
		{
			// Empty pieces are dropped before trimming, so a whitespace-only piece survives as an
			// empty string; it never has two tokens and is ignored.
			var list = value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < list.Length; ++i)
			{
				list[i] = list[i].Trim();
			}
			return list;
		}

		#endregion

		#region DDR

		private static bool IsDdrParametrized(Stream report, IDocumentSession session)
		{
			using (var sr = new StreamReader(report))
			using (var pr = new PageReport())
			{
				// Wraps the default locator so master reports can be found through the session; a
				// null session is passed through.
				pr.ResourceLocator = new MasterReportLocator(pr.ResourceLocator, session);

				try
				{
					pr.Load(sr);
					return IsPageReportParametrized(pr);
				}
				catch (MasterReportNotFoundException e)
				{
					// Rethrown as an ArsException with the "MasterReportNotFound" code so callers
					// see a server error type.
					throw RewrapMasterReportNotFoundException(e);
				}
			}
		}

		#endregion
		#region Section Report

		/// <summary>
		/// Determines if the section report is parameterized or not
		/// </summary>
		private static bool IsArParametrized(Stream report)
		{
			// Captured before the layout is loaded so the finally block can restore it.
			var context = SynchronizationContext.Current;
			using (XmlReader reader = XmlReader.Create(report))
			using (SectionReport sr = new SectionReport())
			{
				try
				{
					sr.LoadLayout(reader);
					return IsSectionReportParametrized(sr);
				}
				finally
				{
					// Restores existing synchronization context
					SynchronizationContext.SetSynchronizationContext(context);
				}
			}
		}

		#endregion

		#endregion
	}

	internal static class SemanticModelExtensions
	{
		private const string CommandTimeoutPropertyName = "CommandTimeout";

		public static int? GetCommandTimeout(this SemanticModel model)
		{
			int? commandTimeout = null;
			var prop = model.CustomProperties.Find(CommandTimeoutPropertyName);
			// Only a value already boxed as int counts; a string such as "30" or a long gives
			// null.
			if (prop != null && prop.Value is int)
			{
				commandTimeout = (int)prop.Value;
			}
			return commandTimeout;
		}
	}
}
