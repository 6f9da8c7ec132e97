/*
 * Maps an ExportDocumentTask to and from a flat string dictionary under the task type name
 * "ExportDocument". SetProperties fills the task from stored values after the base class has
 * applied its own. EnumerateProperties yields those values back. Null strings are mostly written
 * as empty strings, while interactive actions and extension settings travel as encoded text. The
 * isAccession flag drops the URL template and allowed-agent entries from the output.
 */
using System.Collections.Generic;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Serialization.Tasks;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
	internal class ExportDocumentTaskFormatter : TaskDefinitionFormatter<ExportDocumentTask>
	{
		private const string NameProperty = "Name";
		private const string ReportIdProperty = "ReportId";
		private const string ExtensionProperty = "Extension";
		private const string ExtensionSettingsProperty = "ExtensionSettings";
		private const string ReportTypeProperty = "ReportType";
		private const string DocumentIdProperty = "DocumentId";
		private const string InteractivityStateProperty = "InteractivityState";

		public override string TaskTypeName
		{
			get { return "ExportDocument"; }
		}

		protected override void SetProperties(ExportDocumentTask task, IDictionary<string, string> properties)
		{
			base.SetProperties(task, properties);

			// Each string property is read with null passed as the fallback value.
			task.Name = properties.GetValue(NameProperty, (string)null);
			task.ReportId = properties.GetValue(ReportIdProperty, (string)null);
			task.UrlTemplate = properties.GetValue(UrlTemplateProperty, (string)null);
			task.Extension = properties.GetValue(ExtensionProperty, (string)null);
			task.DocumentId = properties.GetValue(DocumentIdProperty, (string)null);
			ReportEngineType reportType;
			// ReportType is assigned only when TryGetEnumValue succeeds; otherwise the task keeps
			// its current value.
			if (properties.TryGetEnumValue(ReportTypeProperty, out reportType))
				task.ReportType = reportType;
			string json;
			// Blank JSON is skipped. This matches the empty string EnumerateProperties writes for
			// null InteractiveActions, so a null array reads back as unset rather than as a parse
			// of empty text.
			if (properties.TryGetValue(InteractivityStateProperty, out json) && !string.IsNullOrWhiteSpace(json))
				task.InteractiveActions = json.ConvertFromJson<string[]>();
			if (properties.TryGetValue(ExtensionSettingsProperty, out json) && !string.IsNullOrWhiteSpace(json))
				task.ExtensionSettings = TaskFormattersExtensions.ParseExtensionSettings(json);
		}

		protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(ExportDocumentTask task, bool isAccession)
		{
			yield return new KeyValuePair<string, string>(NameProperty, task.Name ?? string.Empty);
			yield return new KeyValuePair<string, string>(ReportIdProperty, task.ReportId);
			// Written with ToString, so SetProperties can parse it back through TryGetEnumValue.
			yield return new KeyValuePair<string, string>(ReportTypeProperty, task.ReportType.ToString());
			// With isAccession set, UrlTemplate and AllowedAgents are left out; every other entry
			// is yielded in both modes.
			if (!isAccession) yield return new KeyValuePair<string, string>(UrlTemplateProperty, task.UrlTemplate ?? string.Empty);
			yield return new KeyValuePair<string, string>(ExtensionProperty, task.Extension ?? string.Empty);
			yield return new KeyValuePair<string, string>(DocumentIdProperty, task.DocumentId ?? string.Empty);
			yield return new KeyValuePair<string, string>(InteractivityStateProperty, task.InteractiveActions != null ? task.InteractiveActions.ConvertToJson() : string.Empty);
			yield return new KeyValuePair<string, string>(ExtensionSettingsProperty, task.ExtensionSettings != null ? TaskFormattersExtensions.EncodeExtensionSettings(task.ExtensionSettings) : string.Empty);
			if (!isAccession) yield return new KeyValuePair<string, string>(AllowedAgentsProperty, task.GetAllowedAgentsString() ?? string.Empty);
		}
	}
}
