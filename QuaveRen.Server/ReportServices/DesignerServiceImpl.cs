/*
 * Carries out the web designer's storage, feedback, lookup and policy operations. It reads report
 * parameters from stored definitions, downloads and uploads storage items, mails feedback, runs
 * semantic-model lookups, and creates, saves, deletes and lists report policies. Each operation
 * wraps its work in a TraceBlock labelled with its name and arguments. It runs a lambda through
 * Invoke, which hands over a storage client or document session together with the service
 * provider, keyed by the caller's token. Policy operations also open a controller channel per call
 * through WithController, forwarding the same token. The report type read from the session is used
 * to turn controller policies back into contracts.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml;
using GrapeCity.QuaveRen;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using QuaveRen.Server.ReportServices.Contracts.Feedback;
using QuaveRen.Server.ReportServices.Resources;
using QuaveRen.Server.ReportServices.Security;
using QuaveRen.Server.ReportServices.Servicing;
using QuaveRen.Server.ReportServices.Utilities;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using ContractPolicy = QuaveRen.Server.ReportServices.Contracts.Policy.Policy;
using PolicyResult = QuaveRen.Server.ReportServices.Contracts.Policy.PolicyResult;
using PolicyHistoryResult = QuaveRen.Server.ReportServices.Contracts.Policy.PolicyHistoryResult;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using ReportParameter = GrapeCity.QuaveRen.PageReportModel.ReportParameter;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// The server side of the web designer's service (DesignerService.svc). The shared operations
    /// come from ReportServiceBase; every operation answers a result carrying the error instead of
    /// throwing, except for null arguments.
    /// </summary>
    [ServiceBehavior(Namespace = "http://schemas.reportvendor.example/quaverenserver",
        InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = true)]
    public class DesignerServiceImpl : ReportServiceBase, IDesignerService
    {
        #region storage

        public ReportParametersResult GetParameterList(string token, string reportId)
        {
            // Being a using block, the trace covers the whole Invoke call and is disposed whether
            // it returns or throws.
            using (TraceBlock("GetParameterList", reportId))
            {
                return Invoke<IRestStorageClient, ReportParametersResult>(token, (client, services) =>
                {
                    // The report is looked up before any content is fetched. This yields its type
                    // for ReadParameters and turns a missing or inaccessible id into the
                    // ReportNotFound error.
                    var report = services.Get<IDocumentSession>().Get<Report>(reportId);
                    if (report == null)
                        throw new ArsException("ReportNotFound", string.Format(SR.ReportNotFoundOrNotAccessible, reportId));

                    // The definition bytes are gzip-decompressed before ReadParameters parses
                    // them, and the content stream is disposed once read.
                    using (var content = client.GetContent<Report>(reportId, null))
                        return new ReportParametersResult { Parameters = ReadParameters(report.Value.Type, content.ToByteArray().DecompressGZip()) };
                });
            }
        }

        public DataArrayResult DownloadItem(string token, StorageType type, string[] ids)
        {
            // The check comes before the trace block because its label joins the ids. An empty
            // array passes and yields an empty Data array.
            if (ids == null) throw new ArgumentNullException("ids");

            using (TraceBlock("DownloadItem", type, string.Join(",", ids)))
            {
                // Data[i] is the encoded content of ids[i], and a duplicate id is downloaded
                // twice. ToArray makes every download run inside the lambda instead of deferring
                // it to whoever reads Data.
                return Invoke<IRestStorageClient, DataArrayResult>(token, (client, _) => new DataArrayResult
                {
                    Data = ids.Select(id => type.EncodeContent(client.Download(type, id))).ToArray()
                });
            }
        }

        /// <summary>
        /// A description with an id uploads a new version of that item, one without an id a new
        /// item under the description's name.
        /// </summary>
        public ItemDescriptionsResult UploadItem(string token, StorageType type, ItemDescription itemDescription, string data)
        {
            // Only the description is checked for null here; the type and data go to the storage
            // client as given.
            if (itemDescription == null)
                throw new ArgumentNullException("itemDescription", SR.ReportService_ItemDescription_NullException);

            using (TraceBlock("UploadItem", type, itemDescription.Id, itemDescription.Name))
            {
                return Invoke<IRestStorageClient, ItemDescriptionsResult>(token, (client, services) =>
                {
                    // Only report descriptions carry a description text and a change comment. Any
                    // other ItemDescription subclass, such as a style or theme, uploads with both
                    // left null.
                    var report = itemDescription as ReportDescription;
                    var options = new UploadOptions
                    {
                        Name = itemDescription.Name,
                        Description = report == null ? null : report.Description,
                        Comment = report == null ? null : report.LastChangeComment,
                        OverwriteBehavior = Storage.OverwriteBehavior.ReplaceExisting
                    };
                    // DecodeContent is chosen by the same StorageType as DownloadItem's
                    // EncodeContent. A null id is passed through for a new item, and the single
                    // description storage returns is wrapped in a one-element array.
                    var description = client.Upload(services.Get<IDocumentSession>(), type, itemDescription.Id, type.DecodeContent(data), options);
                    return new ItemDescriptionsResult { ItemDescriptions = new[] { description } };
                });
            }
        }

        #endregion

        #region feedback and lookups

        /// <summary>
        /// Mails the report to the administrators (the sender address of the SMTP settings), with
        /// the bug details and the services' latest errors.
        /// </summary>
        public DataResult SubmitReport(string token, FeedbackReport report)
        {
            if (report == null) throw new ArgumentNullException("report");

            using (TraceBlock("SubmitReport", report.Title))
            {
                return Invoke<IDocumentSession, DataResult>(token, (session, services) =>
                {
                    // The feedback body is plain text: title, e-mail and user on separate lines,
                    // then a blank line and the user's description.
                    var text = new StringBuilder();
                    text.AppendLine("Title: " + report.Title);
                    text.AppendLine("E-mail: " + report.UserEmail);
                    // The user name comes from the session of the token, not from the report, so
                    // it names whoever is signed in.
                    text.AppendLine("User: " + session.GetCurrentUser().Name);
                    text.AppendLine().AppendLine(report.UserDescription);
                    // Plain feedback ends after the description; only a BugReport appends error
                    // id, stack trace, model state, data and server log.
                    var bug = report as BugReport;
                    if (bug != null)
                    {
                        text.AppendLine().AppendLine("Error id: " + bug.ErrorId);
                        text.AppendLine("Stack trace:").AppendLine(bug.StackTrace);
                        text.AppendLine("Model state:").AppendLine(bug.ModelState);
                        text.AppendLine("Data:").AppendLine(bug.Data);
                        text.AppendLine("Server log:");
                        // Each log entry goes on its own line, in the order LogsStorage gives
                        // them.
                        foreach (var entry in LogsStorage.GetEntries())
                            text.AppendLine(entry);
                    }

                    // A false return from the sender becomes the FeedbackNotSent error. On success
                    // an empty DataResult is answered.
                    if (!EmailSender.SendFeedbackToAdministrators(services.Get<IConfiguration>(), text.ToString()))
                        throw new ArsException("FeedbackNotSent", "The report could not be sent. Check the SMTP settings of the server.");
                    return new DataResult();
                });
            }
        }

        public LookupResult DoLookup(string token, string modelId, string query)
        {
            using (TraceBlock("DoLookup", modelId, query))
            {
                return Invoke<IRestStorageClient, LookupResult>(token, (client, services) =>
                {
                    byte[] model;
                    // Only DocumentNotFoundException is translated into ModelNotFound, with
                    // "Semantic" filling the model-kind slot of the message. Any other download
                    // failure propagates unchanged.
                    try
                    {
                        using (var stream = client.DownloadModel(modelId, null))
                            model = stream.ToByteArray().DecompressGZip();
                    }
                    catch (DocumentNotFoundException)
                    {
                        throw new ArsException("ModelNotFound", string.Format(SR.ModelNotFoundOrNotAccessible, "Semantic", modelId));
                    }
                    // The lookup runs the query against the decompressed model bytes, after the
                    // download stream has been disposed.
                    return new LookupResult { Data = ModelLookup.Execute(model, query) };
                });
            }
        }

        #endregion

        #region policies

        public PolicyResult GetPolicies(string token, string targetId)
        {
            using (TraceBlock("GetPolicies", targetId))
            {
                return Invoke<IDocumentSession, PolicyResult>(token, (session, _) =>
                {
                    // An empty id or a report not found gives ReportType.Unknown, which is still
                    // handed to ToContract.
                    var reportType = ReportTypeOf(session, targetId);
                    // Because of the as-cast, a null answer or one of another result type yields
                    // an empty policy list instead of an exception.
                    var result = WithController(c => c.SelectPolicies(token, new TargetPolicyQuery { TargetId = targetId })) as PolicyCollectionQueryResult;
                    return new PolicyResult
                    {
                        Policies = (result == null || result.Collection == null ? new Policy[0] : result.Collection)
                            .Select(x => x.ToContract(reportType)).ToArray()
                    };
                });
            }
        }

        /// <summary>
        /// Creates a policy of the report. A shared policy template gives it its schedule,
        /// distribution, cache policy and rendering format; a cache policy without a template
        /// keeps results an hour.
        /// </summary>
        public PolicyResult CreatePolicy(string token, string targetId, string policyName, PolicyType policyType, string sharedPolicyTemplateId)
        {
            using (TraceBlock("CreatePolicy", targetId, policyName, policyType, sharedPolicyTemplateId))
            {
                return Invoke<IDocumentSession, PolicyResult>(token, (session, services) =>
                {
                    var user = new UserInfo(token, services);
                    // One UTC instant stamps both creation and modification, so the two dates are
                    // equal on a new policy.
                    var now = DateTime.UtcNow;
                    var reportType = ReportTypeOf(session, targetId);
                    // The id stays Guid.Empty; the controller assigns the real one, which
                    // InsertPolicy returns below.
                    var policy = new Policy
                    {
                        Id = Guid.Empty,
                        TargetId = targetId,
                        Name = policyName,
                        PolicyType = policyType,
                        SharedPolicyTemplateId = sharedPolicyTemplateId,
                        CreatedBy = user.Name,
                        CreationDate = now,
                        ModifiedBy = user.Name,
                        ModifiedDate = now
                    };
                    // These options build the journal entry's job. A template may set the
                    // rendering extension; otherwise it stays unset.
                    var options = new RenderOptions { ReportId = targetId, ReportType = reportType };

                    if (!string.IsNullOrEmpty(sharedPolicyTemplateId))
                    {
                        // A missing template throws PolicyTemplateNotFound before anything is sent
                        // to the controller.
                        var template = GetTemplateData(session, sharedPolicyTemplateId);
                        // A schedule is created, already enabled, only when the template has a
                        // recurrence set; otherwise the policy has none.
                        policy.Schedule = template.RecurrenceSet == null ? null : new Server.Remoting.Controller.Schedule { Enabled = true, RecurrenceSet = template.RecurrenceSet.ToController() };
                        policy.Distribution = template.DistributionMethod;
                        policy.CachePolicy = template.CachePolicy.ToController();
                        options.Extension = template.RenderingFormat;
                    }
                    else if (policyType == PolicyType.Cache)
                    {
                        // Any other policy type without a template gets no schedule, distribution
                        // or cache policy.
                        policy.CachePolicy = new Server.Remoting.Controller.CachePolicy { Priority = Caching.CacheItemPriority.Normal, AbsoluteExpirationAppendage = TimeSpan.FromHours(1) };
                    }

                    // Each policy gets its own accession code as 32 hex digits without hyphens.
                    // That is the code ControllerServiceFacade's accession-code RenderReport uses
                    // to have the controller apply this policy's distribution.
                    policy.JournalEntry = new JournalEntryTemplate
                    {
                        AccessionCode = Guid.NewGuid().ToString("N"),
                        Priority = Journal.JournalEntryPriority.Normal,
                        Job = PolicyContractExtensions.CreateJob(options, targetId, user)
                    };

                    // Insert and re-read use two separate channels. The answer reflects the
                    // controller's stored instance, falling back to the local policy, still with
                    // an empty id, when the query yields no instance.
                    var id = WithController(c => c.InsertPolicy(token, policy));
                    var created = WithController(c => c.SelectPolicies(token, new PolicyInstanceQuery { Id = id })) as PolicyInstanceQueryResult;
                    return new PolicyResult { Policies = new[] { (created == null ? policy : created.Instance).ToContract(reportType) } };
                });
            }
        }

        /// <summary>
        /// Inserts a policy without an id, updates one with an id. A policy made from a shared
        /// template must still agree with the template.
        /// </summary>
        public Result SavePolicy(string token, ContractPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException("policy");

            using (TraceBlock("SavePolicy", policy.Id, policy.TargetId))
            {
                return Invoke<IDocumentSession, Result>(token, (session, services) =>
                {
                    // A null, empty or all-zero id means insert. A non-GUID id throws
                    // FormatException from the Guid constructor.
                    var isNew = string.IsNullOrEmpty(policy.Id) || new Guid(policy.Id) == Guid.Empty;
                    // Validation applies only to template-based policies and runs before any stamp
                    // is written. A fatal result therefore returns the ValidationError, naming the
                    // create or update action, with the caller's policy untouched.
                    if (!string.IsNullOrEmpty(policy.SharedPolicyTemplateId))
                    {
                        var validation = new SchedulePolicyValidator().Validate(policy, GetTemplateData(session, policy.SharedPolicyTemplateId));
                        // Warnings alone do not stop the save, and then they are not returned.
                        if (validation.HasFatalErrors)
                        {
                            var error = new ValidationError
                            {
                                Name = SR.PolicyValidation_ValidationFailed,
                                Description = isNew ? SR.PolicyAction_Create : SR.PolicyAction_Update
                            };
                            error.Errors.AddRange(validation.Errors);
                            error.Warnings.AddRange(validation.Warnings);
                            return new Result { Error = error };
                        }
                    }

                    var user = new UserInfo(token, services);
                    // Modification stamps are set on every save; creation stamps only on insert,
                    // reusing the same instant.
                    policy.ModifiedBy = user.Name;
                    policy.ModifiedDate = DateTime.UtcNow;
                    if (isNew)
                    {
                        policy.CreatedBy = user.Name;
                        policy.CreationDate = policy.ModifiedDate;
                        // An insert gets a fresh accession code; an update passes none.
                        var contract = policy.FromContract(user, Guid.NewGuid().ToString("N"));
                        // The controller's id is written back into the caller's policy object; the
                        // Result answered carries no id.
                        policy.Id = WithController(c => c.InsertPolicy(token, contract)).ToString();
                    }
                    else
                    {
                        var contract = policy.FromContract(user, null);
                        // The lambda returns true only because WithController needs a result type.
                        WithController(c => { c.UpdatePolicy(token, contract); return true; });
                    }
                    return new Result();
                });
            }
        }

        public Result DeletePolicy(string token, string targetId, Guid policyId)
        {
            using (TraceBlock("DeletePolicy", targetId, policyId))
            {
                return Invoke<IDocumentSession, Result>(token, (session, _) =>
                {
                    // Deletion goes by policy id. A controller failure leaves WithController after
                    // the channel has been aborted.
                    WithController(c => { c.DeletePolicy(token, policyId); return true; });
                    return new Result();
                });
            }
        }

        /// <summary>The latest runs of the report's policies, newest first, as the controller keeps them.</summary>
        public PolicyHistoryResult RetrieveHistory(string token, string targetId)
        {
            using (TraceBlock("RetrieveHistory", targetId))
            {
                return Invoke<IDocumentSession, PolicyHistoryResult>(token, (session, _) =>
                {
                    var reportType = ReportTypeOf(session, targetId);
                    // As with policies, a null answer or missing history gives an empty array
                    // instead of an exception.
                    var result = WithController(c => c.SelectPolicies(token, new PolicyHistoryQuery { TargetId = targetId })) as PolicyHistoryQueryResult;
                    return new PolicyHistoryResult
                    {
                        History = (result == null || result.History == null ? new Server.Remoting.Controller.PolicyHistoryEntry[0] : result.History)
                            .Select(x => x.ToContract(reportType)).ToArray()
                    };
                });
            }
        }

        #endregion

        #region support

        /// <summary>Runs the call on a new channel to the controller service, closed after it and aborted on failure.</summary>
        internal static T WithController<T>(Func<IControllerService, T> call)
        {
            // Each call gets a new channel, so CreatePolicy opens two in sequence.
            var channel = ServiceChannelFactory<IControllerServiceChannel>.Create();
            try
            {
                var result = call(channel);
                // Close sits inside the try, so a failing close also aborts the channel and
                // rethrows.
                channel.Close();
                return result;
            }
            catch (Exception)
            {
                // A channel whose call threw is aborted rather than closed, and the bare throw
                // keeps the original stack trace.
                channel.Abort();
                throw;
            }
        }

        private static ReportType ReportTypeOf(IDocumentSession session, string reportId)
        {
            // A null or empty id skips the lookup entirely and maps to Unknown.
            var report = string.IsNullOrEmpty(reportId) ? null : session.Get<Report>(reportId);
            return report == null ? ReportType.Unknown : report.Value.Type;
        }

        private static SharedPolicyTemplateData GetTemplateData(IDocumentSession session, string templateId)
        {
            var template = session.Get<SharedPolicyTemplate>(templateId);
            if (template == null)
                throw new ArsException("PolicyTemplateNotFound", string.Format(SR.PolicyValidationError_PolicyTemplateWasNotFound, templateId));

            // Template content is gzip-decompressed, then deserialized from an in-memory copy.
            using (var content = session.GetContent(template))
                return SharedPolicyTemplateDataSerializer.Deserialize(new MemoryStream(content.ToByteArray().DecompressGZip()));
        }

        /// <summary>
        /// The parameters of a report definition: section reports through their layout, page and
        /// semantic reports through their RDL; code-based reports declare none in storage.
        /// </summary>
        private static ReportParameterDescription[] ReadParameters(ReportType type, byte[] content)
        {
            // Any type other than the two section-report cases, Unknown included, reaches the RDL
            // parser in the default branch.
            switch (type)
            {
                case ReportType.SectionReport:
                    using (var report = new SectionReport())
                    using (var reader = XmlReader.Create(new MemoryStream(content)))
                    {
                        // Section reports keep their parameters in the XML layout, so loading it
                        // fills report.Parameters.
                        report.LoadLayout(reader);
                        // Hidden is the inverse of PromptUser. A single default becomes a
                        // one-element array and no default an empty one; MultiValue, Nullable and
                        // AllowBlank stay at their defaults.
                        return report.Parameters.Select(x => new ReportParameterDescription
                        {
                            Name = x.Key,
                            Prompt = x.Prompt,
                            DataType = x.Type.ToString(),
                            Hidden = !x.PromptUser,
                            DefaultValues = x.DefaultValue == null ? new string[0] : new[] { x.DefaultValue }
                        }).ToArray();
                    }
                case ReportType.CodeBasedSectionReport:
                    return new ReportParameterDescription[0];
                default:
                    var pageReport = new PageReport();
                    using (var reader = new StreamReader(new MemoryStream(content)))
                        pageReport.Load(reader);
                    // Each RDL parameter is mapped by Describe, in the definition's order.
                    return pageReport.Report.ReportParameters.Select(Describe).ToArray();
            }
        }

        private static ReportParameterDescription Describe(ReportParameter parameter)
        {
            // Each default value is cast to string, so the mapping expects the values to be
            // strings already.
            return new ReportParameterDescription
            {
                Name = parameter.Name,
                Prompt = parameter.Prompt,
                DataType = parameter.DataType.ToString(),
                Hidden = parameter.Hidden,
                MultiValue = parameter.MultiValue,
                Nullable = parameter.Nullable,
                AllowBlank = parameter.AllowBlank,
                DefaultValues = parameter.DefaultValue.Values.Select(x => (string)x).ToArray()
            };
        }

        #endregion
    }
}
