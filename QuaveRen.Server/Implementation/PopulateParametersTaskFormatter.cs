/*
 * Adds the IsReportPersistent flag on top of the shared report-task formatting. Both directions
 * call ReportTaskFormatter first and then handle the flag. The flag is left out of accession
 * output.
 */
using System.Collections.Generic;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    internal class PopulateParametersTaskFormatter : ReportTaskFormatter<PopulateParametersTask>
    {
        /// <inheritdoc />
        private const string IsReportPersistentProperty = "IsReportPersistent";

        public override string TaskTypeName => "PopulateParameters";

        protected override void SetProperties(PopulateParametersTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);
            // The flag is read only after the base has set the shared report fields, with false
            // passed along with the key.
            task.IsReportPersistent = properties.GetValue(IsReportPersistentProperty, false);
        }

        /// <summary>
        /// Enumerates <see cref="PopulateParametersTask"/> properties.
        /// </summary>
        /// <param name="task"><see cref="ITaskDefinition"/> instance</param>
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(PopulateParametersTask task,
            bool isAccession)
        {
            // The base pairs come first, so in accession mode the output is exactly the base's
            // ReportId followed by its two Accession pairs.
            foreach (var property in base.EnumerateProperties(task, isAccession))
            {
                yield return property;
            }
            if (!isAccession)
            {
                // bool.ToString writes "True" or "False".
                yield return new KeyValuePair<string, string>(IsReportPersistentProperty, task.IsReportPersistent.ToString());
            }
        }
    }
}
