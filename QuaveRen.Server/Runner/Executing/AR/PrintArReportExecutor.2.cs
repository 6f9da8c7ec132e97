/*
 * Downloads a section report, runs it with the task's parameter values and user context, and sends
 * the result to the stored printer named by the task's printer id. The print is then audited, and
 * the document is saved and cached under a fresh document id. That id is returned as SnapshotId in
 * the metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Scripting.Implementation;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
	/// <summary>
	/// Represents the AR print report task executor.
	/// The task should get a report definition and prepare (execute report).
	/// Then send the report to printer.  
	/// </summary>
	internal sealed class PrintArReportExecutor : GenericExecutor<PrintReportTask>
	{
		/// <summary>
		/// Holds only a value set through the setter or the fallback ReportLoader; a provider
		/// returned by Get is not stored and is looked up again on each access.
		/// </summary>
		private IReportProvider _provider;

		/// <summary>
		/// Gets the report provider.
		/// </summary>
		/// <value>The report provider.</value>
		public IReportProvider ReportProvider
		{
			get
			{
				if (_provider != null) return _provider;

				var provider = this.Get<IReportProvider>();
				return provider ?? (_provider = new ReportLoader { AuthToken = AuthToken });
			}
			set { _provider = value; }
		}


		protected override ExecutorResult ExecuteImpl()
		{
			using (var provider = StreamProviderFactory.Create())
			{
				// Only the salt is filled in. With template "r/{0}/{1}/{2}" the result is
				// "r/{0}/SALT/{1}", which leaves two placeholders for later formatting.
				var streamProvider = new ResourceStreamProvider(CacheSalt, Task.Name, string.Format(Task.UrlTemplate, "{0}", CacheSalt, "{1}"), provider);
				return PrintImpl(streamProvider);
			}
		}

		private ExecutorResult PrintImpl(ResourceStreamProvider streamProvider)
		{
			// The same id is embedded in the document, used as the cache key and returned as
			// SnapshotId.
			var documentId = Guid.NewGuid().ToString();
			var printer = Storage.Get<Printer>(AuthToken, Task.PrinterOptions.PrinterId);
			using (var report = Render(documentId))
			using (var document = report.Document)
			{
				PrintingHelper.SetOptions(document.Printer, printer.Name, Task.PrinterOptions,
					report.PageSettings.Orientation == PageOrientation.Landscape);
				PrintingHelper.PrintReport(document);
				AuditPrinting(printer.Name);
				ARDocumentRenderer.SaveDocument(document, streamProvider);
				ARDocumentRenderer.CacheSectionReport(Cache, Policy, documentId, streamProvider);
				return new ExecutorResult
				{
					Metadata = new Dictionary<string, object>
					{
						{"ReportName", report.Name},
						{"SnapshotId", documentId},
						{"Parameters",Task.Parameters},
						{"Distributed", true}
					}
				};
			}
		}

		private SectionReport Render(string documentId)
		{
			string name = null;
			var report = ReportProvider.Download(Task.ReportId, ref name);
			// A null or empty downloaded name keeps the report's own Name.
			if (!string.IsNullOrEmpty(name))
			{
				report.Name = name;
			}
			report.RegisterUserContext(Task.ResolveUserContext());

			// Unlike parameter population, no query-created parameters are filtered out here, and
			// the values are applied before Run.
			var parameters = report.Parameters.Cast<Parameter>().Select(p => new ReportParameter(p)).ToList();
			parameters.SetParameters(Task.Parameters);
			report.Run();

			// Any status other than Activated draws the evaluation banner on the rendered document.
			if (LicensingStatus != Licensing.LicenseStatus.Activated)
				report.Document.DrawEvaluationBanner();

			report.Document.EmbedDocumentId(documentId);

			// Page images are converted to PNG before the document is printed and saved.
			foreach (var page in report.Document.Pages)
            {
	            Page.ConvertImageToPng(page);
            }
			return report;
		}

		/// <summary>
		/// Writes two audit records under one id: a task-execution request first, then the print
		/// details.
		/// </summary>
		private void AuditPrinting(string printerName)
		{
			var recordId = Guid.NewGuid().ToString();
			var requestInfo = new RequestOperationContext()
			{
				ActionType = AuditActionType.Request,
				RequestSource = AuditRequestSource.TaskExecution
			};
			Audit(() => new AuditRecord
			{
				Id = recordId,
				OperationContext = requestInfo
			});
			var operationInfo = new UserOperationContext
			{
				ActionType = AuditActionType.Print,
				ResourceInfo = new ReportResourceInfo
				{
					ResourceId = Task.ReportId,
					ResourceName = Task.Name
				},
				OperationInfo = new PrintingOperationInfo
				{
					RenderingFormat = "Printing",
					Details = PrintingHelper.ToAuditDetailsString(printerName, Task.PrinterOptions)
				}
			};
			Audit(() => new AuditRecord
			{
				Id = recordId,
				OperationContext = operationInfo
			});
		}
	}
}
