/*
 * Converts print report tasks to and from a string property map. It adds a name and JSON-encoded
 * printer options on top of the report task properties that the base formatter reads and writes
 * first.
 */
using System.Collections.Generic;
using QuaveRen.Server.Serialization.Tasks;
using Newtonsoft.Json;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
	internal sealed class PrintReportTaskFormatter : ReportTaskFormatter<PrintReportTask>
	{
		private const string NameProperty = "Name";
		private const string PrinterOptionsProperty = "PrinterOptions";

		public override string TaskTypeName
		{
			get { return "PrintReport"; }
		}

		protected override void SetProperties(PrintReportTask task, IDictionary<string, string> properties)
		{
			base.SetProperties(task, properties);
			task.Name = properties.GetValue<string>(NameProperty);
			string value;
			// Printer options are optional: when the key is missing, the task's current value
			// stays; when it is present, the text is JSON-deserialized.
			if (properties.TryGetValue(PrinterOptionsProperty, out value))
			{
				task.PrinterOptions = JsonConvert.DeserializeObject<PrintingOptions>(value);
			}
		}

		protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(PrintReportTask task, bool isAccession)
		{
			foreach (var item in base.EnumerateProperties(task, isAccession))
			{
				yield return item;
			}
			// Accession output stops after the base properties, so the name and printer options
			// never affect it.
			if (isAccession)
			{
				yield break;
			}
			yield return new KeyValuePair<string, string>(NameProperty, task.Name);
			// Null options are left out rather than written, which matches the optional read.
			if (task.PrinterOptions != null)
			{
				yield return new KeyValuePair<string, string>(PrinterOptionsProperty, JsonConvert.SerializeObject(task.PrinterOptions));
			}
		}
	}
}
