using System.Collections.Generic;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Adds nothing to the report task properties. It only supplies the "PopulateParameters" type
    /// name.
    /// </summary>
    internal class PopulateParametersTaskFormatter : ReportTaskFormatter<PopulateParametersTask>
    {
        /// <inheritdoc />
        public override string TaskTypeName => "PopulateParameters";

        /// <summary>
        /// Enumerates <see cref="PopulateParametersTask"/> properties.
        /// </summary>
        /// <param name="task"><see cref="ITaskDefinition"/> instance</param>
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(PopulateParametersTask task,
            bool isAccession)
        {
            // This passes the base properties through unchanged and is the place to append
            // task-specific entries after them.
            foreach (var property in base.EnumerateProperties(task, isAccession))
            {
                yield return property;
            }
        }
    }
}
