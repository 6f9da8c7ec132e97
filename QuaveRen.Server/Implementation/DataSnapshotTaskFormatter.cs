/*
 * Converts a data snapshot task to and from a flat string dictionary of named properties on top of
 * the shared formatter base. SetProperties reads the URL template, data definition, data
 * parameters and report id by key, and EnumerateProperties writes them back, or only a one-off
 * marker when isAccession is true.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
	internal class DataSnapshotTaskFormatter : TaskDefinitionFormatter<DataSnapshotTask>
	{
		private const string DataDefinitionProperty = "DataDefinition";
		private const string DataParametersProperty = "DataParameters";
		private const string ReportIdProperty = "ReportId";

		public override string TaskTypeName { get { return "DataSnapshot"; } }

		protected override void SetProperties(DataSnapshotTask task, IDictionary<string, string> properties)
		{
			base.SetProperties(task, properties);

			task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
			task.DataDefinition = properties.GetValue<string>(DataDefinitionProperty);
			task.DataParameters = properties.GetValue<string>(DataParametersProperty);
			task.ReportId = properties.GetValue<string>(ReportIdProperty);
		}

        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(DataSnapshotTask taskDefinition, bool isAccession)
		{
			// In the accession form the output is a single pair with an empty key and a newly
			// generated GUID, so it differs on each call even for an unchanged task.
			if (isAccession) {
				yield return new KeyValuePair<string, string>(string.Empty, Guid.NewGuid().ToString());
				yield break;
			}
			// Only the allowed-agents string is null-coalesced; the four task fields below are
			// yielded as they are.
			yield return new KeyValuePair<string, string>(AllowedAgentsProperty, taskDefinition.GetAllowedAgentsString() ?? string.Empty);

			yield return new KeyValuePair<string, string>(UrlTemplateProperty, taskDefinition.UrlTemplate);
			yield return new KeyValuePair<string, string>(DataDefinitionProperty, taskDefinition.DataDefinition);
			yield return new KeyValuePair<string, string>(DataParametersProperty, taskDefinition.DataParameters);
			yield return new KeyValuePair<string, string>(ReportIdProperty, taskDefinition.ReportId);
		}
	}
}
