/*
 * Loads a section report, runs it, and turns the result into cached resources for a
 * RenderReportTask. ExecuteImpl opens a cache stream provider and passes it to Render together
 * with an empty resource list. Render fills that list, which is the only state the two methods
 * share. Render downloads the report, applies the user context and the parameters, runs it, and
 * then either saves the native document to the cache or exports it through ARDocumentRenderer.
 * After that it writes an audit record. ExecuteImpl then attaches common metadata to every
 * resource, distributes them, and returns the first resource's URI with details about the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Runner.Caching;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Runner.Executing.Parameters;
using QuaveRen.Server.Runner.Remoting;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.SectionReportModel;

namespace QuaveRen.Server.Runner.Executing.AR
{
	internal sealed class ARRenderer : GenericExecutor<RenderReportTask>
	{
		private IReportProvider _provider;

		/// <summary>
		/// Uses the field first, then a provider looked up through Get. If neither exists, it
		/// builds a new ReportLoader with this executor's AuthToken on every access, and that
		/// loader is not stored anywhere.
		/// </summary>
		public IReportProvider ReportProvider
		{
			get 
			{
				var p = _provider;
				if (p == null)
				{
					p = Get<IReportProvider>();
					if (p == null)
						return new ReportLoader { AuthToken = AuthToken };
				}
				return p;
			}
		}

		protected override ExecutorResult ExecuteImpl()
		{
			using (var provider = StreamProviderFactory.Create())
			{
				var resources = new List<ResourceInfo>();
				// AccessionCode becomes the id of the audit record written inside Render.
				var renderingInfo = Render(provider, AccessionCode, resources);
				var metadata = new Dictionary<ResourceInfoMetadataKey, object>
				{
					{ResourceInfoMetadataKey.ReportName, renderingInfo.ReportName},
					{ResourceInfoMetadataKey.ExecutionTime, renderingInfo.ExecutionTime},
					{ResourceInfoMetadataKey.Parameters, Task.Parameters}
				};
				// Each resource is rebuilt so that it carries the same metadata dictionary
				// instance.
				var sourceResources = resources.Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri, x.CacheId, metadata)).ToArray();
				Distribute(sourceResources);
				// The first collected resource becomes the result URI, so an empty list would make
				// this index throw.
				return new ExecutorResult()
				{				
					Uri = resources[0].Uri,
					Metadata = new Dictionary<string, object>
					{
						{"ReportName", renderingInfo.ReportName},
						{"SnapshotId", renderingInfo.SnapshotId},
						{"Parameters", Task.Parameters},
						{"Distributed", true},
						{"StreamLength", renderingInfo.StreamLength}
					}
				};
			}
		}

		private RenderingInfo Render(ICacheStreamProvider provider, string requestId, List<ResourceInfo> resources)
		{
			try
			{
				// This is taken before the download and is the time that RenderingInfo receives.
				var preparationTime = DateTime.Now;
				string reportName = null;
				// Download also returns the report name through the ref argument. The report and
				// its document are both disposed when the block ends.
				using (var report = ReportProvider.Download(Task.ReportId, ref reportName))
				using (var doc = report.Document)
				{
					long size = 0;
					// set user context
					report.RegisterUserContext(Task.ResolveUserContext());

					// set parameters
					var ps = new List<ReportParameter>(report.Parameters.Cast<Parameter>().Select(p => new ReportParameter(p)));
					// ReportParameter writes every accepted value back into the Parameter it
					// wraps, so the values given here reach the report before Run.
					ps.SetParameters(Task.Parameters);
					
					// calling ReportStart Here
					report.Run();
					
					
					// When the task supplies a dictionary, the DocumentId assigned below is
					// written into that same dictionary and is passed on to the exporter.
					var ext = Task.ExtensionSettings ?? new Dictionary<string, string>();
                    var onlyDoc = ARDocumentRenderer.IsDocumentFormat(Task.Extension);
                    var needExportSupport = ext.GetSettingsBoolValue("NeedExportSupport");
                    // The evaluation banner is drawn for every license status except
                    // UnsupportedByOSAndOrArchitecture.
                    if(LicensingStatus != LicenseStatus.UnsupportedByOSAndOrArchitecture) 
                        ARDocumentRenderer.DrawEvaluationBanner(doc);
					
					string documentId = null;
                    // Generate document for document exporter or encode exporters
					if (onlyDoc || needExportSupport)
					{
						// salt chache
						var cacheSalt = onlyDoc ? CacheSalt : Guid.NewGuid().ToString();
						// Document output uses the executor's CacheSalt, while export support uses
						// a fresh Guid. The format call keeps two placeholders open for later use.
						// For example, the template "/r/{0}/{1}/{2}" becomes "/r/{0}/<salt>/{1}".
						var url = string.Format(Task.UrlTemplate, "{0}", cacheSalt, "{1}");
						var streamProvider = new ResourceStreamProvider(cacheSalt, Task.Name, url, provider);

						if (onlyDoc)
						{
							// Page images are converted to PNG only when the native document
							// itself is the output.
							foreach (Page p in doc.Pages)
								p.ConvertImageToPng();
						}
						
						// The UnitTest setting replaces the random id with Guid.Empty.
						documentId = ext["DocumentId"] = (ext.GetSettingsBoolValue("UnitTest") ? Guid.Empty : Guid.NewGuid()).ToString();
						// The id is embedded before saving so the saved stream contains it, and
						// caching happens only after the save has completed.
						ARDocumentRenderer.EmbedDocumentId(doc, documentId);
						ARDocumentRenderer.SaveDocument(doc, streamProvider);
						ARDocumentRenderer.CacheSectionReport(Cache, Policy, documentId, streamProvider);

						// Only document output exposes the saved streams as resources. In the
						// export-support path they stay in the cache.
						if (onlyDoc)
						{
							resources.AddRange(
								streamProvider.Resources.Select(
									x => new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId)));
						}
						// The size is the total byte length of the primary and secondary streams.
						// It stays 0 when this branch is skipped.
						size = streamProvider.GetPrimaryStream().IfNotNull(x => x.OpenStream().IfNotNull(y => y.Length))
							   + streamProvider.GetSecondaryStreams().Sum(secondaryStream => secondaryStream.OpenStream().IfNotNull(x => x.Length));
					}

					if (!onlyDoc)
					{
						var renderer = new ARDocumentRenderer();
						var returnedResources = renderer.ExportDocument(doc, provider, CacheSalt, Task.Name, Task.UrlTemplate, Task.Extension, ext);
						resources.AddRange(returnedResources);
					}

					// Send Notification that we generated the report
					Audit(() => new AuditRecord
					{
						Id = requestId,
						OperationContext = CreateAuditContext()
					});

					return new RenderingInfo(reportName, preparationTime, ps, documentId, size, 0);
				}
			}
			catch (FaultException<ExceptionDetail> ex)
			{
				// WCF faults are rewrapped as CrossAppDomainExceptionDetail faults, and all other
				// exceptions pass through unchanged.
				throw new FaultException<CrossAppDomainExceptionDetail>(new CrossAppDomainExceptionDetail(ex.Detail));
			}
		}

        /// <summary>
        /// Describes the export for the audit record: the report id and name, plus the requested
        /// format.
        /// </summary>
        private AuditOperationContext CreateAuditContext()
		{
			return new UserOperationContext
				{
					ActionType = AuditActionType.Export,
                    ResourceInfo = new ReportResourceInfo()
                    {
                        ResourceId = Task.ReportId,
                        ResourceName = Task.Name
                    },
					OperationInfo = new RenderingOperationInfo
					{
						RenderingFormat = Task.Extension,
					}
				};
		}
	}
}
