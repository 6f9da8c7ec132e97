/*
 * Maps ExportDocumentTask objects to and from string property maps under the type name
 * "ExportDocument". SetProperties runs the base step, copies the plain strings, parses the report
 * engine enum, and decodes the JSON interactivity actions and the encoded extension settings.
 * EnumerateProperties emits the same keys in a fixed order and turns nulls into empty strings for
 * most fields. Accession mode omits the URL template and the allowed agents but keeps every other
 * entry.
 */
using System.Collections.Generic;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Provides formatting for the the <see cref="ExportDocumentTask" /> objects.
    /// </summary>
    internal class ExportDocumentTaskFormatter : TaskDefinitionFormatter<ExportDocumentTask>
    {
        #region Constants

        private const string NameProperty = "Name";
        private const string ReportIdProperty = "ReportId";
        private const string ExtensionProperty = "Extension";
        private const string ExtensionSettingsProperty = "ExtensionSettings";
        private const string ReportTypeProperty = "ReportType";
        private const string DocumentIdProperty = "DocumentId";
        /// <summary>
        /// InteractiveActions is stored under this key rather than under its own property name.
        /// </summary>
        private const string InteractivityStateProperty = "InteractivityState";
        #endregion

        #region Properties

        /// <inheritdoc />
        public override string TaskTypeName
        {
            get { return "ExportDocument"; }
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override void SetProperties(ExportDocumentTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);

            task.Name = properties.GetValue<string>(NameProperty, null);
            task.ReportId = properties.GetValue<string>(ReportIdProperty, null);
            task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty, null);
            task.Extension = properties.GetValue<string>(ExtensionProperty, null);
            task.DocumentId = properties.GetValue<string>(DocumentIdProperty, null);
            // ReportType changes only when the entry parses as a ReportEngineType. Otherwise the
            // task keeps its current value, which for a new task is the enum's default.
            ReportEngineType engine;
            if (properties.TryGetEnumValue(ReportTypeProperty, out engine))
                task.ReportType = engine;
            
            string tmpStr;
            // Empty or whitespace text is skipped, leaving the property null. EnumerateProperties
            // writes an empty string for a null array or dictionary, so null survives a round trip
            // for both entries.
            if (properties.TryGetValue(InteractivityStateProperty,out tmpStr) && !string.IsNullOrWhiteSpace(tmpStr))
                task.InteractiveActions = tmpStr.ConvertFromJson<string[]>();
            
            if (properties.TryGetValue(ExtensionSettingsProperty, out tmpStr) && !string.IsNullOrWhiteSpace(tmpStr))
                task.ExtensionSettings = tmpStr.ParseExtensionSettings();
        }

        /// <inheritdoc />
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(ExportDocumentTask task, bool isAccession)
        {
            yield return new KeyValuePair<string, string>(NameProperty, task.Name ?? string.Empty);
            // ReportId is the only string here written without an empty-string fallback, so its
            // value may be null. A null Name, by contrast, is written as an empty string.
            yield return new KeyValuePair<string, string>(ReportIdProperty, task.ReportId);
            yield return new KeyValuePair<string, string>(ReportTypeProperty, task.ReportType.ToString());
            if (!isAccession) 
                yield return new KeyValuePair<string, string>("UrlTemplate", task.UrlTemplate ?? string.Empty);
            yield return new KeyValuePair<string, string>(ExtensionProperty, task.Extension ?? string.Empty);
            yield return new KeyValuePair<string, string>(DocumentIdProperty, task.DocumentId ?? string.Empty);
            yield return new KeyValuePair<string, string>(InteractivityStateProperty, task.InteractiveActions != null ? task.InteractiveActions.ConvertToJson() : string.Empty);
            yield return new KeyValuePair<string, string>(ExtensionSettingsProperty, task.ExtensionSettings != null ? task.ExtensionSettings.EncodeExtensionSettings() : string.Empty);

            // Accession output stops after the document-describing entries, so AllowedAgents is
            // never part of it.
            if (isAccession)
                yield break;
            
            yield return new KeyValuePair<string, string>("AllowedAgents", task.GetAllowedAgentsString() ?? string.Empty);
        }

        #endregion
    }
}
