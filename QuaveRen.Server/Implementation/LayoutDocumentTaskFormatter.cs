/*
 * Converts a layout-document task to and from string key/value pairs, with the toggle history
 * carried as a JSON array of unsigned integers. Unlike the formatters that yield a random GUID,
 * accession mode here is built from the task's own name, document id and toggle history. Only the
 * URL template and the allowed agents are left out.
 */
using System.Collections.Generic;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    internal class LayoutDocumentTaskFormatter : TaskDefinitionFormatter<LayoutDocumentTask>
    {
        private const string NameProperty = "Name";
        private const string DocumentIdProperty = "DocumentId";
        /// <summary>
        /// The stored key is the literal text "ToggleHistoryProperty", not "ToggleHistory". Both
        /// SetProperties and EnumerateProperties go through this constant, so the two stay in step.
        /// </summary>
        private const string ToggleHistoryProperty = "ToggleHistoryProperty";
        
        /// <inheritdoc />
        public override string TaskTypeName => "LayoutDocument";
        
        /// <summary>
        /// Sets <see cref="LayoutDocumentTask"/> properties using provided dictionary.
        /// </summary>
        /// <param name="task"><see cref="LayoutDocumentTask"/> instance</param>
        /// <param name="properties"><see cref="ITask"/> properties including extended data</param>
        protected override void SetProperties(LayoutDocumentTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);
            task.Name = properties.GetValue<string>(NameProperty);
            task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
            task.DocumentId = properties.GetValue<string>(DocumentIdProperty);
            // When the key is missing, empty or whitespace, ToggleHistory is left untouched, so on
            // a fresh task it stays null and no empty text reaches the JSON parser.
            if (properties.TryGetValue(ToggleHistoryProperty, out string jObject)
                && !string.IsNullOrWhiteSpace(jObject))
            {
                // For example, the text [1,4,2] becomes a three-element uint[] holding 1, 4 and 2.
                task.ToggleHistory = jObject.ConvertFromJson<uint[]>();
            }
        }

        /// <summary>
        /// Enumerates <see cref="LayoutDocumentTask"/> properties.
        /// </summary>
        /// <param name="task"><see cref="ITaskDefinition"/> instance</param>
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(LayoutDocumentTask task,
            bool isAccession)
        {
            // Null fields go out as empty strings. A null ToggleHistory therefore goes out as
            // empty text and, because of the check in SetProperties, comes back as null.
            yield return new KeyValuePair<string, string>(NameProperty, task.Name ?? string.Empty);
            // The URL template and allowed agents are skipped in accession mode, while the name,
            // document id and toggle history are yielded in both modes and in the same relative
            // order.
            if (!isAccession)
            {
                yield return new KeyValuePair<string, string>("UrlTemplate", task.UrlTemplate ?? string.Empty);
            }
            yield return new KeyValuePair<string, string>(DocumentIdProperty, task.DocumentId ?? string.Empty);
            yield return new KeyValuePair<string, string>(ToggleHistoryProperty,
                task.ToggleHistory != null ? task.ToggleHistory.ConvertToJson() : string.Empty);
            if (!isAccession)
            {
                yield return new KeyValuePair<string, string>("AllowedAgents", task.GetAllowedAgentsString() ?? string.Empty);
            }
        }
    }
}
