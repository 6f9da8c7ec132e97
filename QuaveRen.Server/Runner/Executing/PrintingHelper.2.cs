/*
 * Helpers for printing reports. SetOptions applies a task's printing options to a report's
 * printer, and ToAuditDetailsString formats those options as one audit line. PrintReport starts a
 * page or section document's print call and blocks until the printer raises EndPrint.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Threading;
using QuaveRen.Server.Scheduling;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Extensibility.Printing;

namespace QuaveRen.Server.Runner.Executing
{
	internal static class PrintingHelper
	{
		public static void SetOptions(this Printer printer, string printerName, PrintingOptions taskOptions, bool reportIslandscape)
		{
			if (printer == null)
				throw new ArgumentNullException(nameof(printer));

			if (taskOptions == null)
				throw new ArgumentNullException(nameof(taskOptions));

			printer.PrinterName = printerName;

			// A fresh PrinterSettings for the named printer supplies the default paper size, paper
			// list and source list used below. Options left null keep the printer's current
			// values, and unmatched paper or source names fall back to this printer's defaults.
			var printerSettings = new PrinterSettings { PrinterName = printerName };
			printer.DefaultPageSettings.PaperSize = printerSettings.DefaultPageSettings.PaperSize;

			var doc = printer.PrinterSettings;

			if (taskOptions.Copies != null)
				doc.Copies = taskOptions.Copies.Value;

			if (taskOptions.TwoSided != null)
			{
				// Horizontal and Vertical pass through unchanged for a landscape report and are
				// swapped for a portrait one. For example, Vertical on a portrait report sets
				// Duplex.Horizontal. A value outside the three cases throws.
				switch (taskOptions.TwoSided.Value)
				{
					case TwoSidedPrinting.Simplex:
						doc.Duplex = Duplex.Simplex;
						break;
					case TwoSidedPrinting.Horizontal:
						doc.Duplex = reportIslandscape ? Duplex.Horizontal : Duplex.Vertical;
						break;
					case TwoSidedPrinting.Vertical:
						doc.Duplex = reportIslandscape ? Duplex.Vertical : Duplex.Horizontal;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			var pageSettings = printer.DefaultPageSettings;

			if (taskOptions.Landscape != null)
				pageSettings.Landscape = taskOptions.Landscape.Value;

			if (!string.IsNullOrEmpty(taskOptions.PaperName))
			{
				pageSettings.PaperSize = printerSettings.PaperSizes.OfType<PaperSize>()
					.FirstOrDefault(ps => string.Equals(ps.PaperName, taskOptions.PaperName, StringComparison.OrdinalIgnoreCase))
					?? printerSettings.DefaultPageSettings.PaperSize;
			}

			if (!string.IsNullOrEmpty(taskOptions.PaperSourceName))
			{
				pageSettings.PaperSource = printerSettings.PaperSources.OfType<PaperSource>()
					.FirstOrDefault(ps => string.Equals(ps.SourceName, taskOptions.PaperSourceName, StringComparison.OrdinalIgnoreCase))
					?? printerSettings.DefaultPageSettings.PaperSource;
			}

			if (taskOptions.Color != null)
				pageSettings.Color = taskOptions.Color.Value;
		}

		/// <summary>
		/// Produces comma-separated name:value pairs with no trailing comma, and null options print
		/// as empty values; for example, unset Copies gives "Number of copies:,". taskOptions must
		/// not be null.
		/// </summary>
		public static string ToAuditDetailsString(string printerName, PrintingOptions taskOptions)
		{
			var traceString = new StringBuilder();
			traceString.AppendFormat("{0}:{1},", "Server", StateProvider.GetHostName());
			traceString.AppendFormat("{0}:{1},", "Printer", printerName);
			traceString.AppendFormat("{0}:{1},", "Color", taskOptions.Color);
			traceString.AppendFormat("{0}:{1},", "TwoSided", taskOptions.TwoSided);
			traceString.AppendFormat("{0}:{1},", "Landscape", taskOptions.Landscape);
			traceString.AppendFormat("{0}:{1},", "Number of copies", taskOptions.Copies);
			traceString.AppendFormat("{0}:{1},", "Paper Size", taskOptions.PaperName);
			traceString.AppendFormat("{0}:{1}", "Paper source", taskOptions.PaperSourceName);
			return traceString.ToString();
		}

		public static void PrintReport(PageDocument report)
		{
			PrintReport(report.Printer, () => report.Print(false, false, true));
		}

		public static void PrintReport(SectionDocument report)
		{
			PrintReport(report.Printer, () => report.Print(false, false, true));
		}

		/// <summary>
		/// The EndPrint handler is attached before the print call, so a print that ends during that
		/// call still sets the event. The thread then waits with no timeout until EndPrint fires.
		/// </summary>
		private static void PrintReport(Printer printer, Action printCommand)
		{
			using (var mre = new ManualResetEvent(false))
			{
				printer.EndPrint += (sender, args) => mre.Set();
				printCommand();
				mre.WaitOne();
			}
		}
	}
}
