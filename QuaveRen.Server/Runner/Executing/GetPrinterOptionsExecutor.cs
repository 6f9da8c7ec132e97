/*
 * Looks up an installed printer by name, reads its capabilities through System.Drawing.Printing,
 * and writes them as JSON into a cache stream. ExecuteImpl creates the stream provider and
 * disposes it once GetPrinterOptions has written the result.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Implementation;
using Newtonsoft.Json;

namespace QuaveRen.Server.Runner.Executing
{
    internal class GetPrinterOptionsExecutor : GenericExecutor<GetPrinterOptionsTask>
    {
        private const string MimeType = "application/json";

        protected override ExecutorResult ExecuteImpl()
        {
            using (var provider = StreamProviderFactory.Create())
            {
                return GetPrinterOptions(Task, provider);
            }
        }

        private ExecutorResult GetPrinterOptions(GetPrinterOptionsTask task, Caching.ICacheStreamProvider provider)
        {
            // Matching ignores case and keeps the installed spelling: a request for "office
            // printer" resolves to an installed "Office Printer", and that exact name is used
            // below. An unknown name yields null.
            var printerName = PrinterSettings.InstalledPrinters.OfType<string>()
                .FirstOrDefault(n => string.Equals(n, task.PrinterName, StringComparison.OrdinalIgnoreCase));

            if (printerName == null)
            {
                throw new ArsException("PrinterNotFound", string.Format("Printer with specified name {0} was not found.", task.PrinterName));
            }

            var printerSettings = new PrinterSettings { PrinterName = printerName };
            // A listed name can still fail to give valid settings, and that case is reported with
            // the same PrinterNotFound error.
            if (!printerSettings.IsValid)
            {
                throw new ArsException("PrinterNotFound", string.Format("Printer with specified name {0} was not found.", task.PrinterName));
            }

            var options = new Documents.PrinterOptions
            {
                CanDuplex = printerSettings.CanDuplex,
                LandscapeAngle = printerSettings.LandscapeAngle,
                MaximumCopies = printerSettings.MaximumCopies,
                SupportsColor = printerSettings.SupportsColor,
                PaperSizes = printerSettings.PaperSizes.OfType<PaperSize>().Select(x => x.PaperName).ToArray(),
                PaperSources = printerSettings.PaperSources.OfType<PaperSource>().Select(x => x.SourceName).ToArray(),
                IsDefault = printerSettings.IsDefaultPrinter
            };

            // The JSON is the only content of the stream created for CacheSalt. Disposing the
            // writer flushes the text before the stream is closed.
            using (var stream = provider.Create(CacheSalt, MimeType))
            {
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(JsonConvert.SerializeObject(options));
                }
            }

            return UriResult(String.Empty, Task.UrlTemplate);
        }
    }
}
