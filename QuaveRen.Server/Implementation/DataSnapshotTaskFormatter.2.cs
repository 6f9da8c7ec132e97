/*
 * Converts DataSnapshotTask objects to and from flat string property maps under the type name
 * "DataSnapshot". SetProperties runs the base step first, then copies four string fields from the
 * map. EnumerateProperties writes those fields plus the allowed agents, or, in accession mode,
 * only a single random identifier.
 */
using System.Collections.Generic;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Task formatter for snapshot builder task.
    /// </summary>
    internal class DataSnapshotTaskFormatter : TaskDefinitionFormatter<DataSnapshotTask>
    {
        /// <summary>
        /// Key names shared by SetProperties and EnumerateProperties, so a written map reads back
        /// under the same keys.
        /// </summary>
        private const string DataDefinitionProperty = "DataDefinition";
        private const string DataParametersProperty = "DataParameters";
        private const string ReportIdProperty = "ReportId";

        /// <inheritdoc />
        public override string TaskTypeName
        {
            get { return "DataSnapshot"; }
        }

        /// <inheritdoc />
        protected override void SetProperties(DataSnapshotTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);

            // Each read passes null as its default; this key comes from the inherited
            // UrlTemplateProperty constant.
            task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty, null);
            task.DataDefinition = properties.GetValue<string>(DataDefinitionProperty, null);
            task.DataParameters = properties.GetValue<string>(DataParametersProperty, null);
            task.ReportId = properties.GetValue<string>(ReportIdProperty, null);
        }

        /// <inheritdoc />
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(DataSnapshotTask taskDefinition, bool isAccession)
        {
            // In accession mode the output is one pair with an empty key and a freshly generated
            // GUID, so no task field is emitted and two calls for the same task give different
            // sequences.
            if (isAccession)
            {
                yield return new KeyValuePair<string, string>(string.Empty, System.Guid.NewGuid().ToString());
                yield break;
            }

            // AllowedAgents falls back to an empty string when the helper returns null; the other
            // values are written as they are and may be null.
            yield return new KeyValuePair<string, string>("AllowedAgents", taskDefinition.GetAllowedAgentsString() ?? string.Empty);
            yield return new KeyValuePair<string, string>("UrlTemplate", taskDefinition.UrlTemplate);

            yield return new KeyValuePair<string, string>(DataDefinitionProperty, taskDefinition.DataDefinition);
            yield return new KeyValuePair<string, string>(DataParametersProperty, taskDefinition.DataParameters);
            yield return new KeyValuePair<string, string>(ReportIdProperty, taskDefinition.ReportId);
        }
    }
}
