using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Security;
using QuaveRen.Server.ReportServices.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using ExportOptions = QuaveRen.Server.ReportServices.Contracts.ExportOptions;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// Queues the report jobs of the services in the controller's job queue and withdraws them.
    /// Each queued job is one task; its journal entry id is the request id given to the client.
    /// </summary>
    internal sealed class ControllerServiceFacade
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly AuditRequestSource _requestSource;

        public ControllerServiceFacade(IServiceProvider serviceProvider, AuditRequestSource requestSource)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");

            _serviceProvider = serviceProvider;
            _requestSource = requestSource;
        }

        public RequestInfo RenderReport(UserInfo user, ReportDescription description, RenderOptions options)
        {
            return Enqueue(user, description, AuditActionType.Rendering, string.Empty, CreateRenderTask(user, description, options));
        }

        /// <summary>
        /// Renders the report as a job of the given accession code, so that the controller hands
        /// the task the distribution of the policy whose template carries that code.
        /// </summary>
        public RequestInfo RenderReport(UserInfo user, ReportDescription description, RenderOptions options, string accessionCode)
        {
            return Enqueue(user, description, AuditActionType.Distribution, accessionCode, CreateRenderTask(user, description, options));
        }

        public RequestInfo ExportDocument(UserInfo user, ReportDescription description, ExportOptions options)
        {
            var task = new ExportDocumentTask
            {
                Name = description.Name,
                ReportId = description.Id,
                ReportType = description.ReportType.ToRendererType(),
                DocumentId = options.DocumentId,
                InteractiveActions = options.InteractivityState,
                Extension = options.Extension,
                ExtensionSettings = options.ExtensionSettings,
                UrlTemplate = ResultUrlTemplate
            };
            return Enqueue(user, description, AuditActionType.Exporting, string.Empty, task);
        }

        public RequestInfo ResolveParameters(UserInfo user, ReportDescription description, RenderOptions options)
        {
            var task = new PopulateParametersTask
            {
                ReportId = description.Id ?? options.ReportId,
                ReportType = description.ReportType.ToRendererType(),
                UrlTemplate = ResultUrlTemplate,
                UserContext = user.UserContext,
                TenantCode = user.TenantCode,
                IsReportPersistent = true
            };
            AddParameters(task.Parameters, options.ReportParameters);
            return Enqueue(user, description, AuditActionType.ParametersResolving, string.Empty, task);
        }

        /// <summary>Withdraws the job of the request; a malformed id throws FormatException.</summary>
        public void CancelRequest(string id)
        {
            JobQueue.Dequeue(new Guid(id));
        }

        private RenderReportTask CreateRenderTask(UserInfo user, ReportDescription description, RenderOptions options)
        {
            var task = new RenderReportTask
            {
                ReportId = description.Id ?? options.ReportId,
                Name = options.Name ?? description.Name,
                ReportType = description.ReportType.ToRendererType(),
                Extension = options.Extension,
                ExtensionSettings = options.ExtensionSettings,
                UrlTemplate = ResultUrlTemplate,
                UserContext = user.UserContext,
                TenantCode = user.TenantCode,
                IsReportPersistent = true
            };
            AddParameters(task.Parameters, options.ReportParameters);
            return task;
        }

        private static void AddParameters(ReportParameterCollection target, IEnumerable<ReportParameter> parameters)
        {
            if (parameters != null)
                target.AddRange(parameters.Convert());
        }

        private RequestInfo Enqueue(UserInfo user, ReportDescription description, AuditActionType action, string accessionCode, ITaskDefinition task)
        {
            var entry = new JobEntry(accessionCode, JobEntryPriority.High, MergePolicy.None, DateTime.Now, new Job(new[] { task }));
            string assignedCode;
            var id = JobQueue.Enqueue(entry, out assignedCode);

            Audit(user, description, action, id);

            return new RequestInfo { RequestId = id.ToString(), State = RequestState.Pending };
        }

        /// <summary>Records the queued request when auditing is turned on.</summary>
        private void Audit(UserInfo user, ReportDescription description, AuditActionType action, Guid requestId)
        {
            var auditing = _serviceProvider.Get<IAuditingService>();
            if (auditing == null || !new AuditConfiguration(_serviceProvider.Get<IConfiguration>()).IsTurnedOn)
                return;

            auditing.Log(new AuditRecord
            {
                Id = Guid.NewGuid().ToString(),
                OperationContext = new RequestOperationContext
                {
                    ActionType = action,
                    RequestSource = _requestSource,
                    User = user.Name,
                    Email = user.Email,
                    Link = requestId.ToString(),
                    Details = description.Name
                }
            });
        }

        private IJobQueue JobQueue => _serviceProvider.Get<IJobQueue>();

        /// <summary>
        /// The address template of the tasks' results. The runner fills {0} with the result's name
        /// without extension, {1} with its cache salt and {2} with its name; the base address ({3}
        /// of the builder's template) is left to the client, which puts its resource handler
        /// before the address ("cache?Accession=..&amp;Salt=..&amp;Name=..").
        /// </summary>
        internal static string ResultUrlTemplate => string.Format(ResourceUrlBuilder.CreateUrlTemplate(), "{0}", "{2}", "{1}", string.Empty);
    }
}
