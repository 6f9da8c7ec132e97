/*
 * Converts a data snapshot sort task to and from a flat string dictionary of named properties,
 * building on the shared formatter base for the common keys. Reading fills the task's fields by
 * key, and writing yields them back as key-value pairs, with a shorter set when isAccession is
 * true.
 */
using System.Collections.Generic;

using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    internal class DataSnapshotSortTaskFormatter : TaskDefinitionFormatter<DataSnapshotSortTask>
    {
        private const string ReportIdProperty = "ReportId";
        private const string DocumentIdProperty = "DocumentId";
        private const string SortStateProperty = "SortState";
        public override string TaskTypeName { get { return "DataSnapshotSort"; } }

        protected override void SetProperties(DataSnapshotSortTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);
            // The base class applies its own keys first; UrlTemplateProperty is one of the
            // base-class key names.
            task.ReportId = properties.GetValue<string>(ReportIdProperty);
            task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
            task.DocumentId = properties.GetValue<string>(DocumentIdProperty);
            task.SortState = properties.GetValue<string>(SortStateProperty);
        }

        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(DataSnapshotSortTask task, bool isAccession)
        {
            // Yields three pairs (report, document, sort state) when isAccession is true and five
            // otherwise, adding the URL template and allowed agents; every value except ReportId
            // is written as an empty string when null.
            yield return new KeyValuePair<string, string>(ReportIdProperty, task.ReportId);

            if (!isAccession)
                yield return new KeyValuePair<string, string>(UrlTemplateProperty, task.UrlTemplate ?? "");

            yield return new KeyValuePair<string, string>(DocumentIdProperty, task.DocumentId ?? "");
            yield return new KeyValuePair<string, string>(SortStateProperty, task.SortState ?? "");

            if (!isAccession)
                yield return new KeyValuePair<string, string>(AllowedAgentsProperty, task.GetAllowedAgentsString() ?? "");
        }
    }
}
