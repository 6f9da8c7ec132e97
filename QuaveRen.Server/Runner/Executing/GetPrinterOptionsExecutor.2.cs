/*
 * Looks up an installed printer by the requested name, ignoring case, reads its capabilities
 * through System.Drawing.Printing, and writes them as JSON into a cache stream. It then returns a
 * URI result built from the task's URL template. ExecuteImpl keeps the stream provider open for
 * the whole call, and the writer is closed before the result is returned.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Caching;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing
{
	internal class GetPrinterOptionsExecutor : GenericExecutor<GetPrinterOptionsTask>
	{
		private const string MimeType = "application/json";

		protected override ExecutorResult ExecuteImpl()
		{
			using (var provider = StreamProviderFactory.Create())
				return GetPrinterOptions(Task, provider);
		}

		private ExecutorResult GetPrinterOptions(GetPrinterOptionsTask task, ICacheStreamProvider provider)
		{
			// The installed list is searched rather than the requested text, so PrinterSettings
			// gets the name exactly as installed. The result is null when no name matches.
			var printerName = PrinterSettings.InstalledPrinters.OfType<string>().FirstOrDefault(n => string.Equals(n, task.PrinterName, StringComparison.OrdinalIgnoreCase));

			if (printerName == null)
			{
				throw new ArsException("PrinterNotFound", $"Printer with specified name {task.PrinterName} was not found.");
			}

			var printer = new PrinterSettings {PrinterName = printerName};

			// A name taken from the installed list can still fail validation, so this case reports
			// the same PrinterNotFound error.
			if (!printer.IsValid)
			{
				throw new ArsException("PrinterNotFound", $"Printer with specified name {task.PrinterName} was not found.");
			}

			var result = new PrinterOptions
			{
				CanDuplex = printer.CanDuplex,
				LandscapeAngle = printer.LandscapeAngle,
				MaximumCopies = printer.MaximumCopies,
				SupportsColor = printer.SupportsColor,
				PaperSizes = printer.PaperSizes.OfType<PaperSize>().Select(x => x.PaperName).ToArray(),
				PaperSources = printer.PaperSources.OfType<PaperSource>().Select(x => x.SourceName).ToArray(),
				IsDefault = printer.IsDefaultPrinter
			};

			using (var stream = provider.Create(CacheSalt, MimeType))
			using (var sw = new StreamWriter(stream))
				sw.Write(JsonConvert.SerializeObject(result));

			return UriResult(string.Empty, Task.UrlTemplate);
		}
	}
}
