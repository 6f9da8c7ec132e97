/*
 * Applies a task's printing options to a report's Printer, builds a one-line audit summary of
 * those options, and prints a page or section document synchronously. SetOptions reads the
 * printer's own defaults from a fresh PrinterSettings and uses them as fallbacks. It has to run
 * before PrintReport for the options to affect the printout.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Threading;
using QuaveRen.Server.Scheduling;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Extensibility.Printing;

namespace QuaveRen.Server.Runner.Executing
{
    internal static class PrintingHelper
    {
        /// <summary>
        /// Only options that carry a value are applied. A null Copies, TwoSided, Landscape or
        /// Color, or an empty paper or source name, leaves the printer's current setting in place.
        /// </summary>
        public static void SetOptions(this Printer printer, string printerName, PrintingOptions taskOptions, bool reportIslandscape)
        {
            if (printer == null)
            {
                throw new ArgumentNullException("printer");
            }

            if (taskOptions == null)
            {
                throw new ArgumentNullException("taskOptions");
            }

            // first set the paper size to the default one as Printer object sets it during setting of name.
            printer.PrinterName = printerName;

            // A separate PrinterSettings for the same name supplies the driver defaults and the
            // lists of paper sizes and sources used by the lookups below.
            var ps = new PrinterSettings { PrinterName = printerName };
            printer.DefaultPageSettings.PaperSize = ps.DefaultPageSettings.PaperSize;

            var printerSettings = printer.PrinterSettings;

            if (taskOptions.Copies != null)
            {
                printerSettings.Copies = taskOptions.Copies.Value;
            }

            if (taskOptions.TwoSided != null)
            {
                // Long edge and short edge swap with the report's orientation. LongEdge gives
                // Horizontal for a portrait report and Vertical for a landscape one; ShortEdge
                // does the reverse.
                switch (taskOptions.TwoSided)
                {
                    case TwoSidedPrinting.OneSided:
                        printerSettings.Duplex = Duplex.Simplex;
                        break;
                    case TwoSidedPrinting.LongEdge:
                        printerSettings.Duplex = reportIslandscape ? Duplex.Vertical : Duplex.Horizontal;
                        break;
                    case TwoSidedPrinting.ShortEdge:
                        printerSettings.Duplex = reportIslandscape ? Duplex.Horizontal : Duplex.Vertical;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            var pageSettings = printer.DefaultPageSettings;

            if (taskOptions.Landscape != null)
            {
                pageSettings.Landscape = taskOptions.Landscape.Value;
            }

            if (!string.IsNullOrEmpty(taskOptions.PaperName))
            {
                // The paper name is matched without regard to case. An unknown name falls back to
                // the default size instead of failing, and paper sources below follow the same
                // rule.
                pageSettings.PaperSize = ps.PaperSizes.OfType<PaperSize>()
                            .FirstOrDefault(paperSize => string.Equals(paperSize.PaperName, taskOptions.PaperName, StringComparison.OrdinalIgnoreCase))
                            ?? ps.DefaultPageSettings.PaperSize;
            }

            if (!string.IsNullOrEmpty(taskOptions.PaperSourceName))
            {
                pageSettings.PaperSource = ps.PaperSources.OfType<PaperSource>()
                    .FirstOrDefault(paperSource => string.Equals(paperSource.SourceName, taskOptions.PaperSourceName, StringComparison.OrdinalIgnoreCase))
                    ?? ps.DefaultPageSettings.PaperSource;
            }

            if (taskOptions.Color != null)
            {
                pageSettings.Color = taskOptions.Color.Value;
            }
        }

        /// <summary>
        /// Produces comma-separated Label:value pairs with no trailing comma, e.g.
        /// "Server:host,Printer:P1,Color:True,TwoSided:LongEdge,...,Paper source:Tray 1". An unset
        /// nullable option prints as an empty value.
        /// </summary>
        public static string ToAuditDetailsString(string printerName, PrintingOptions taskOptions)
        {
            var details = new StringBuilder();
            details.AppendFormat("{0}:{1},", "Server", StateProvider.GetHostName());
            details.AppendFormat("{0}:{1},", "Printer", printerName);
            details.AppendFormat("{0}:{1},", "Color", taskOptions.Color.ToString());
            details.AppendFormat("{0}:{1},", "TwoSided", taskOptions.TwoSided.ToString());
            details.AppendFormat("{0}:{1},", "Landscape", taskOptions.Landscape.ToString());
            details.AppendFormat("{0}:{1},", "Number of copies", taskOptions.Copies.ToString());
            details.AppendFormat("{0}:{1},", "Paper Size", taskOptions.PaperName);
            details.AppendFormat("{0}:{1}", "Paper source", taskOptions.PaperSourceName);
            return details.ToString();
        }

        public static void PrintReport(PageDocument report)
        {
            PrintReport(report.Printer, () => report.Print(false, false, true));
        }

        public static void PrintReport(SectionDocument report)
        {
            PrintReport(report.Printer, () => report.Print(false, false, true));
        }

        private static void PrintReport(Printer printer, Action printCommand)
        {
            using (var mre = new ManualResetEvent(false))
            {
                // The handler is attached before printing, so an EndPrint raised during
                // printCommand is not missed. The event stays signaled, so in that case WaitOne
                // returns at once; otherwise the method blocks until printing ends.
                printer.EndPrint += (sender, args) => mre.Set();
                printCommand();
                mre.WaitOne();
            }
        }
    }
}
