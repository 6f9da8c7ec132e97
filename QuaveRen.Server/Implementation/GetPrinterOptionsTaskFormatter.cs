/*
 * Converts a printer-options task between its object form and string key/value pairs.
 * SetProperties runs the base formatter, then takes the printer name and URL template from the
 * dictionary. EnumerateProperties yields the allowed agents, the printer name and the URL
 * template; in accession mode it yields only one fresh GUID.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
    internal class GetPrinterOptionsTaskFormatter : TaskDefinitionFormatter<GetPrinterOptionsTask>
    {
        /// <summary>
        /// Reading and writing both use this key, so the printer name that is written out is found
        /// again under the same key when read back.
        /// </summary>
        private const string PrinterNameProperty = "PrinterName";
        
        /// <inheritdoc />
        public override string TaskTypeName => "GetPrinterOptions";

        /// <summary>
        /// Sets <see cref="GetPrinterOptionsTask"/> properties using provided dictionary.
        /// </summary>
        /// <param name="task"><see cref="GetPrinterOptionsTask"/> instance</param>
        /// <param name="properties"><see cref="ITask"/> properties including extended data</param>
        protected override void SetProperties(GetPrinterOptionsTask task, IDictionary<string, string> properties)
        {
            base.SetProperties(task, properties);
            task.PrinterName = properties.GetValue<string>(PrinterNameProperty);
            task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
        }

        /// <summary>
        /// Enumerates <see cref="GetPrinterOptionsTask"/> properties.
        /// </summary>
        /// <param name="taskDefinition"><see cref="ITaskDefinition"/> instance</param>
        protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(GetPrinterOptionsTask taskDefinition, bool isAccession)
        {
            // Accession output ignores the printer name and URL. One pair with an empty key and a
            // Guid.NewGuid() value is returned, so each call yields a different value.
            if (isAccession)
            {
                yield return new KeyValuePair<string, string>(string.Empty, Guid.NewGuid().ToString());
                yield break;
            }
            // AllowedAgents becomes an empty string when GetAllowedAgentsString returns null, but
            // PrinterName and UrlTemplate can still be yielded as null.
            yield return new KeyValuePair<string, string>("AllowedAgents", taskDefinition.GetAllowedAgentsString() ?? string.Empty);
            yield return new KeyValuePair<string, string>(PrinterNameProperty, taskDefinition.PrinterName);
            yield return new KeyValuePair<string, string>("UrlTemplate", taskDefinition.UrlTemplate);
        }
    }
}
