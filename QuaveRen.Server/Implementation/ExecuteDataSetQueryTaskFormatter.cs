/*
 * Extends the shared DataSet query formatting with a row limit for tasks of type
 * "ExecuteDataSetQuery". Both directions defer to the base formatter first and then handle only
 * the Limit entry, so base entries always come before Limit in the output.
 */
using System.Collections.Generic;
using System.Globalization;
using QuaveRen.Server.Serialization.Tasks;
using Newtonsoft.Json;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Provides formatting for the <see cref="ExecuteDataSetQueryTask" /> objects.
    /// </summary>
    internal class ExecuteDataSetQueryTaskFormatter : DataSetQueryTaskFormatter<ExecuteDataSetQueryTask>
    {
        #region Constants
        /// <summary>
        /// Specifies a name of the <see cref="ExecuteDataSetQueryTask.Limit" /> task property.
        /// </summary>
        protected const string LimitProperty = "Limit";
        #endregion

        #region Properties
        /// <inheritdoc />
        public override string TaskTypeName
        {
            get { return "ExecuteDataSetQuery"; }
        }
        #endregion

        #region Methods
        /// <inheritdoc />
        protected override void SetProperties(ExecuteDataSetQueryTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);

            // A map without a Limit entry passes 0 as the default.
            task.Limit = properties.GetValue<int>(LimitProperty, 0);
        }

        /// <inheritdoc />
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(ExecuteDataSetQueryTask task, bool isAccession)
        {
            // Base entries pass through unchanged in both normal and accession mode, so Limit is
            // appended to accession output too.
            foreach (var it in base.EnumerateProperties(task, isAccession))
                yield return it;

            // Invariant culture keeps the sign and digits independent of the current culture, e.g.
            // a limit of -5 is written "-5".
            yield return new KeyValuePair<string, string>(LimitProperty, task.Limit.ToString(CultureInfo.InvariantCulture));
        }
        #endregion
    }
}
