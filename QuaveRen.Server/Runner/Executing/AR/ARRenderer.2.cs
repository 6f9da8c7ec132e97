/*
 * Renders a section report for a render task and hands the produced resources to distribution.
 * ExecuteImpl opens a cache stream provider and lets Render fill a resource list. It then stamps
 * every resource with one shared metadata dictionary before distributing them. Render downloads
 * the report, applies user context and task parameters, and runs it. It then either saves the
 * whole document into the cache (for document formats, or when NeedExportSupport is set) or
 * exports it through ARDocumentRenderer. The document and the report are disposed in finally
 * blocks, and WCF faults are rewrapped as CrossAppDomainExceptionDetail faults.
 */
namespace QuaveRen.Server.Runner.Executing.AR
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using QuaveRen.Server.Auditing;
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Runner.Caching;
    using QuaveRen.Server.Runner.Executing.AR.PrintDialog;
    using QuaveRen.Server.Runner.Executing.DDR;
    using QuaveRen.Server.Runner.Executing.Parameters;
    using QuaveRen.Server.Runner.Remoting;

    using GrapeCity.QuaveRen;
    using GrapeCity.QuaveRen.Document;
    using GrapeCity.QuaveRen.Document.Section;
    using GrapeCity.QuaveRen.Export.Html.Section;
    using GrapeCity.QuaveRen.Extensibility.Rendering.IO;

    internal sealed class ARRenderer : GenericExecutor<RenderReportTask>
    {
        private IReportProvider _provider;

        /// <summary>
        /// Resolved on each access in this order: the _provider field, then a service obtained
        /// through Get, and only when both are null a new ReportLoader carrying this executor's
        /// AuthToken, so a fresh loader is built on every such access.
        /// </summary>
        public IReportProvider ReportProvider => this._provider ?? this.Get<IReportProvider>() ?? new ReportLoader { AuthToken = this.AuthToken };

        /// <summary>Executes report.</summary>
        /// <returns>Returns result of a report execution.</returns>
        protected override ExecutorResult ExecuteImpl()
        {
            using (ICacheStreamProvider streamProvider = StreamProviderFactory.Create())
            {
                List<ResourceInfo> resources = new List<ResourceInfo>();

                var result = this.Render(streamProvider, this.AccessionCode, resources);

                var metadata = new Dictionary<ResourceInfoMetadataKey, object>
                {
                    { ResourceInfoMetadataKey.ReportName, result.ReportName },
                    { ResourceInfoMetadataKey.ExecutionTime, result.ExecutionTime },
                    { ResourceInfoMetadataKey.Parameters, this.Task.Parameters }
                };

                // Copies are made rather than altering the list, and all copies share the one
                // metadata dictionary above, so resources[0] below still holds the original entry
                // without metadata.
                var distributedResources = resources
                    .Select(x => new ResourceInfo(x.Name, x.MimeType, x.Uri, x.CacheId, metadata))
                    .ToArray();

                this.Distribute(distributedResources);
                // Needs at least one resource: resources[0] throws when Render produced none, and
                // because that happens inside the using block the stream provider is still
                // disposed.
                return new ExecutorResult()
                {
                    Uri = resources[0].Uri,
                    Metadata = new Dictionary<string, object>()
                    {
                        { "ReportName", result.ReportName },
                        { "SnapshotId", result.SnapshotId },
                        { "Parameters", this.Task.Parameters },
                        { "Distributed", true },
                        { "StreamLength", result.StreamLength }
                    }
                };
            }
        }

        /// <summary>Renders sections report</summary>
        /// <param name="provider">Cache stream provider.</param>
        /// <param name="requestId">Request identifier.</param>
        /// <param name="resources">List of resources.</param>
        /// <returns>Returns rendering info.</returns>
        private RenderingInfo Render(ICacheStreamProvider provider, string requestId, List<ResourceInfo> resources)
        {
            // Local time, captured before the download starts.
            var createdTime = DateTime.Now;
            string modifiedDate;
            try
            {
                SectionReport report = this.ReportProvider.Download(this.Task.ReportId, out modifiedDate);
                try
                {
                    var document = report.Document;
                    try
                    {
                        var baseOutputStreamLength = 0L;

                        // User context and parameter values are applied before Run so the run sees
                        // them.
                        report.RegisterUserContext(this.Task.ResolveUserContext());
                        // Each model parameter is wrapped in a ReportParameter so SetParameters
                        // can match task values to it by name; the same list is returned in
                        // RenderingInfo.
                        var reportParameters = report.Parameters.Cast<GrapeCity.QuaveRen.SectionReportModel.Parameter>().Select(p => new ReportParameter(p)).ToList();
                        reportParameters.SetParameters(this.Task.Parameters);
                        report.Run();

                        // A missing dictionary becomes an empty one; when the task does supply
                        // one, the DocumentId written below is stored into that same dictionary.
                        var settings = this.Task.ExtensionSettings ?? new Dictionary<string, string>();

                        var isDocumentOutputFormat = ARDocumentRenderer.IsDocumentFormat(this.Task.Extension);

                        // needExportSupport used to keep backward compatibility - in ar9 we had different rendering backends
                        // for Hmtl Toc and Frame - ExportOutput method was available;
                        // in ar10 they were joint - but we still keep *Frame and *Toc methods available -
                        // so we need to know whether ExportSupport is needed to not cause performance overheads
                        var needExportSupport = settings.GetSettingsBoolValue("NeedExportSupport");

                        // The banner is drawn before any save or export so it is part of every
                        // output when the license is not activated.
                        if (this.LicensingStatus != Licensing.LicenseStatus.Activated)
                        {
                            ARDocumentRenderer.DrawEvaluationBanner(document);
                        }

                        string documentId = null;
                        if (isDocumentOutputFormat || needExportSupport)
                        {
                            // Document formats reuse the executor's CacheSalt, while the
                            // export-support path gets a fresh GUID so its entries stay apart from
                            // those written by the ExportDocument call below.
                            var cacheSalt = isDocumentOutputFormat ? this.CacheSalt : Guid.NewGuid().ToString();
                            // Only the middle placeholder is filled: a template "r/{0}/{1}/{2}"
                            // with salt S becomes "r/{0}/S/{1}", leaving two placeholders open.
                            var urlTemplate = string.Format(this.Task.UrlTemplate, "{0}", cacheSalt, "{1}");
                            ResourceStreamProvider streamOutputProvider = new ResourceStreamProvider(cacheSalt, this.Task.Name, urlTemplate, provider);

                            if (isDocumentOutputFormat)
                            {
                                foreach (Page page in document.Pages)
                                {
                                    Page.ConvertImageToPng(page);
                                }
                            }

                            // do not cache document, just serialize it to output stream...
                            // this way we need to serialize document and deserialize it in Html prevewer services
                            documentId = settings["DocumentId"] = (settings.GetSettingsBoolValue("UnitTest") ? Guid.Empty : Guid.NewGuid()).ToString();
                            // The id is embedded before SaveDocument so the cached document
                            // carries it, and the same id keys the cached SectionReport; under the
                            // UnitTest setting it is fixed rather than random.
                            ARDocumentRenderer.EmbedDocumentId(document, documentId);

                            // main point - cache document
                            ARDocumentRenderer.SaveDocument(document, streamOutputProvider);

                            // serialize and store SectionReport object...
                            // we need to store SectionReport object,
                            // responsible for running report - to open toc links,
                            // access expressions in parameters and so on...
                            ARDocumentRenderer.CacheSectionReport(this.Cache, this.Policy, documentId, streamOutputProvider);

                            // resources in the document format are the cached pages
                            if (isDocumentOutputFormat)
                            {
                                // Only document formats report these cached pages as resources;
                                // the export-support path leaves them in the cache and takes its
                                // resources from ExportDocument.
                                resources.AddRange(from x in streamOutputProvider.Resources select new ResourceInfo(x.Name, x.MimeType, x.Uri.ToString(), x.CacheId));
                            }

                            // Sums the primary stream length and every secondary stream length,
                            // opening each to read Length; 1000, 200 and 300 bytes give 1500. The
                            // value stays 0 when this block is skipped.
                            baseOutputStreamLength = streamOutputProvider.GetPrimaryStream().IfNotNull(x => x.OpenStream().IfNotNull(y => y.Length)) + streamOutputProvider.GetSecondaryStreams().Sum(secondaryStream => secondaryStream.OpenStream().IfNotNull(x => x.Length));
                        }

                        // serialize section report to output stream
                        if (!isDocumentOutputFormat)
                        {
                            ARDocumentRenderer documentRenderer = new ARDocumentRenderer();
                            // Uses the original provider and the executor's CacheSalt, and its
                            // resources are appended after any added above.
                            var renderedResources = documentRenderer.ExportDocument(document, provider, this.CacheSalt, this.Task.Name, this.Task.UrlTemplate, this.Task.Extension, settings);
                            resources.AddRange(renderedResources);
                        }

                        // Reached only when rendering succeeded, since any earlier exception skips
                        // it.
                        this.Audit(() => new AuditRecord
                        {
                            Id = requestId,
                            OperationContext = this.CreateAuditContext()
                        });

                        // documentId is null when the document was not cached above.
                        return new RenderingInfo(modifiedDate, createdTime, reportParameters, documentId, baseOutputStreamLength, 0);
                    }
                    finally
                    {
                        // This inner finally disposes the document before the outer one disposes
                        // the report, on success and failure alike.
                        document?.Dispose();
                    }
                }
                finally
                {
                    report?.Dispose();
                }
            }
            catch (System.ServiceModel.FaultException<System.ServiceModel.ExceptionDetail> fault)
            {
                // Only WCF faults carrying an ExceptionDetail are rewrapped, with that detail
                // copied into a CrossAppDomainExceptionDetail; all other exceptions propagate
                // unchanged.
                throw new System.ServiceModel.FaultException<CrossAppDomainExceptionDetail>(new CrossAppDomainExceptionDetail(fault.Detail));
            }
        }

        private AuditOperationContext CreateAuditContext()
        {
            // Records the action as a Render of the task's report id and name, with the task
            // extension as the rendering format.
            return new UserOperationContext
            {
                ActionType = AuditActionType.Render,
                ResourceInfo = new ReportResourceInfo()
                {
                    ResourceId = this.Task.ReportId,
                    ResourceName = this.Task.Name
                },
                OperationInfo = new RenderingOperationInfo { RenderingFormat = this.Task.Extension }
            };
        }
    }
}
