/*
 * Serves the report list's operations over storage items. Selection reads one storage type's
 * descriptions, keeps those whose stored document passes an optional filter and the tag filter,
 * and orders them by a named property; its failures are rethrown as faults. Content operations
 * download, upload and delete items through the storage client or the document session obtained
 * via Invoke. Deletion failures and mailing failures are answered inside the result instead.
 * SendReportEmail inserts a temporary policy, starts rendering, polls the journal until the
 * request finishes or times out, and always tries to remove the policy again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Journal;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using QuaveRen.Server.ReportServices.Resources;
using QuaveRen.Server.ReportServices.Security;
using QuaveRen.Server.ReportServices.Servicing;
using QuaveRen.Server.ReportServices.Utilities;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using Ctl = QuaveRen.Server.Remoting.Controller;
using ExportOptions = QuaveRen.Server.ReportServices.Contracts.ExportOptions;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// The report service of the report list and of client sites (ReportService.svc). The shared
    /// operations come from ReportServiceBase.
    /// </summary>
    [ServiceBehavior(Namespace = "http://schemas.reportvendor.example/quaverenserver",
        InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = true)]
    public class ReportService : ReportServiceBase, IReportService
    {
        /// <summary>How long SendReportEmail waits for its report to be rendered and mailed.</summary>
        private static readonly TimeSpan MailTimeout = TimeSpan.FromMinutes(5);

        #region selection

        /// <summary>
        /// Passes no extra filter, so master reports and subreports are included.
        /// </summary>
        public ReportDescription[] Select(string securityToken, Query query)
        {
            using (TraceBlock("Select", Format(query)))
                return SelectItems(securityToken, StorageType.Report, query, null).Cast<ReportDescription>().ToArray();
        }

        public ReportDescription[] SelectReports(string securityToken, Query query)
        {
            using (TraceBlock("SelectReports", Format(query)))
            {
                // Drops every stored document flagged as a master report or as a subreport.
                return SelectItems(securityToken, StorageType.Report, query,
                        x => !x.Value<bool>("IsMaster") && !x.Value<bool>("IsSubreport"))
                    .Cast<ReportDescription>().ToArray();
            }
        }

        public SemanticModelDescription[] SelectModels(string securityToken, Query query)
        {
            using (TraceBlock("SelectModels", Format(query)))
                return SelectItems(securityToken, StorageType.Smdl, query, null).Cast<SemanticModelDescription>().ToArray();
        }

        /// <summary>
        /// The description type is mapped to its storage type, which picks the collection that is
        /// read.
        /// </summary>
        public ItemDescription[] SelectDescriptions(string securityToken, DescriptionType descriptionType, Query query)
        {
            using (TraceBlock("SelectDescriptions", descriptionType, Format(query)))
                return SelectItems(securityToken, descriptionType.ToStorageType(), query, null);
        }

        #endregion

        #region content

        public DataResult DownloadResource(string securityToken, DescriptionType descriptionType, string id)
        {
            using (TraceBlock("DownloadResource", descriptionType, id))
                return Download(securityToken, descriptionType.ToStorageType(), id);
        }

        public DataResult Download(string securityToken, string id)
        {
            using (TraceBlock("Download", id))
                return Download(securityToken, StorageType.Report, id);
        }

        /// <summary>A description with an id uploads a new version of the report, one without an id a new report.</summary>
        public ItemDescriptionsResult Upload(string securityToken, ReportDescription description, string data)
        {
            // A null description throws here, before any tracing or storage call.
            if (description == null)
                throw new ArgumentNullException("description", SR.ReportService_ReportDescription_NullException);

            using (TraceBlock("Upload", description.Id, description.Name))
            {
                // ReplaceExisting lets an upload under an existing id replace that item; the
                // description's last change comment becomes the upload comment.
                var options = new UploadOptions
                {
                    Name = description.Name,
                    Description = description.Description,
                    Comment = description.LastChangeComment,
                    OverwriteBehavior = Storage.OverwriteBehavior.ReplaceExisting
                };
                return Upload(securityToken, StorageType.Report, description.Id, data, options);
            }
        }

        public ItemDescriptionsResult UploadResource(string securityToken, ItemDescription description, string data, UploadOptions options)
        {
            if (description == null)
                throw new ArgumentNullException("description", SR.ReportService_ItemDescription_NullException);

            using (TraceBlock("UploadResource", description.Id, description.Name))
            {
                // options is dereferenced here and must not be null; an empty name falls back to
                // the description's name.
                if (string.IsNullOrEmpty(options.Name))
                    options.Name = description.Name;
                return Upload(securityToken, description.GetStorageType(), description.Id, data, options);
            }
        }

        /// <summary>
        /// Forwards to the base's DeleteReport and opens no trace block of its own.
        /// </summary>
        public DataResult Delete(string securityToken, string id)
        {
            return DeleteReport(securityToken, id);
        }

        public DataResult DeleteResource(string securityToken, DescriptionType descriptionType, string id)
        {
            using (TraceBlock("DeleteResource", descriptionType, id))
            {
                // Failures come back inside the DataResult rather than as faults: access denial
                // carries the "AccessDenied" error code and is not logged, while any other
                // exception is logged and reported without a code.
                return Invoke<IDocumentSession, DataResult>(securityToken, (session, _) =>
                {
                    try
                    {
                        session.GetCollection(descriptionType.ToStorageType().GetCollectionName()).Remove(id);
                        return new DataResult();
                    }
                    catch (AccessDeniedException e)
                    {
                        return new DataResult
                        {
                            Error = new ExceptionError
                            {
                                Name = SR.Error_UnableToDeleteResourceName,
                                Description = string.Format(SR.Error_DontHaveSufficientPermissions, id),
                                ErrorCode = "AccessDenied",
                                Exception = new Contracts.Errors.ExceptionDetail(e)
                            }
                        };
                    }
                    catch (Exception e)
                    {
                        LogsStorage.Log(e);
                        return new DataResult
                        {
                            Error = new ExceptionError
                            {
                                Name = SR.Error_UnableToDeleteResourceName,
                                Description = string.Format(SR.Error_UnableToDeleteResourceDescription, id),
                                Exception = new Contracts.Errors.ExceptionDetail(e)
                            }
                        };
                    }
                });
            }
        }

        /// <summary>Makes the theme the one reports without their own theme use.</summary>
        public Result SetDefaultTheme(string token, string id)
        {
            using (TraceBlock("SetDefaultTheme", id))
            {
                return Invoke<IDocumentSession, Result>(token, (session, _) =>
                {
                    var themes = session.GetCollection<Theme>();
                    // Checking first means an unknown id raises DocumentNotFoundException before
                    // anything is changed.
                    if (themes.Get(id) == null)
                        throw new DocumentNotFoundException(themes.Name, id);

                    session.UpdateDefaultTheme(id);
                    // Only themes whose flag disagrees with being the chosen one are flipped and
                    // written back. With A as the default and B, C not, SetDefaultTheme(B) clears
                    // A, sets B and leaves C untouched.
                    foreach (var theme in themes.Scan().Where(x => x.Value.IsDefault != (x.Id == (DocumentId)id)))
                    {
                        theme.Value.IsDefault = !theme.Value.IsDefault;
                        themes.Update(theme.Id, theme.Value);
                    }
                    return new Result();
                });
            }
        }

        #endregion

        #region distribution

        /// <summary>
        /// Renders the report as a job of a one-off policy that carries the e-mail distribution,
        /// waits until the job has run and removes the policy again.
        /// </summary>
        public Result SendReportEmail(string token, ReportDescription description, RenderOptions options, EMailDistribution distribution)
        {
            // These argument checks throw as exceptions; every failure after them is answered
            // inside the result.
            if (description == null) throw new ArgumentNullException("description", SR.ReportService_ReportDescription_NullException);
            if (options == null) throw new ArgumentNullException("options");
            if (distribution == null) throw new ArgumentNullException("distribution");

            using (TraceBlock("SendReportEmail", description.Id, options.Extension))
            {
                var serviceProvider = GetServiceProvider(token);
                var user = new UserInfo(token, serviceProvider);
                var result = new Result { IsAuthenticated = user.IsAuthenticated };
                // policyId stays Guid.Empty until InsertPolicy returns, so the finally block only
                // deletes a policy that was actually inserted.
                var policyId = Guid.Empty;
                try
                {
                    // The same accession code goes into the policy's journal entry template and
                    // into the RenderReport call, tying the rendered request to the mailing
                    // policy.
                    var accessionCode = "mail-" + Guid.NewGuid().ToString("N");
                    // The policy's job renders the described report, of the description's type.
                    options.ReportType = description.ReportType;
                    var now = DateTime.UtcNow;
#pragma warning disable 612
                    // The policy is sent with an empty id; the id that InsertPolicy returns is the
                    // one used for deletion.
                    var policy = new Ctl.Policy
                    {
                        Id = Guid.Empty,
                        TargetId = description.Id,
                        Name = "[e-mail]",
                        PolicyType = PolicyType.SendEmailPolicy,
                        CreatedBy = user.Name,
                        CreationDate = now,
                        ModifiedBy = user.Name,
                        ModifiedDate = now,
                        Distribution = distribution,
                        JournalEntry = new Ctl.JournalEntryTemplate
                        {
                            AccessionCode = accessionCode,
                            Priority = JournalEntryPriority.High,
                            Job = PolicyContractExtensions.CreateJob(options, description.Id, user)
                        }
                    };
#pragma warning restore 612
                    policyId = DesignerServiceImpl.WithController(c => c.InsertPolicy(token, policy));

                    // Rendering starts here, and the state in the returned info is the starting
                    // point of the polling loop.
                    var info = GetControllerService(serviceProvider).RenderReport(user, description, options, accessionCode);
                    var journal = serviceProvider.Get<IJournal>();
                    var requestId = new Guid(info.RequestId);
                    var deadline = DateTime.UtcNow + MailTimeout;
                    // Polls every 500 ms while the request is pending or running; with the
                    // 5-minute timeout that is at most about 600 polls before the
                    // TimeoutException, which the catch below turns into the result's error.
                    while (info.State == RequestState.Pending || info.State == RequestState.Running)
                    {
                        if (DateTime.UtcNow > deadline)
                            throw new TimeoutException(string.Format("The report was not sent within {0}.", MailTimeout));
                        Thread.Sleep(500);
                        info = journal.GetRequestStatus(requestId);
                    }

                    // Any final state other than Accomplished becomes an error, described by the
                    // request's exception message or, if there is none, by the state's name.
                    if (info.State != RequestState.Accomplished)
                    {
                        result.Error = new ExceptionError
                        {
                            Name = "The report was not sent",
                            Description = info.Exception != null ? info.Exception.Message : info.State.ToString(),
                            Exception = info.Exception,
                            ErrorCode = info.ErrorCode
                        };
                    }
                }
                catch (Exception exc)
                {
                    // Every exception after the argument checks, including the timeout, is wrapped
                    // into the result instead of propagating.
                    result.Error = WrapException(exc);
                }
                finally
                {
                    // Runs on success, failure and timeout alike. A failed deletion is passed to
                    // WrapException and its return value dropped, so it never replaces the
                    // result's error.
                    if (policyId != Guid.Empty)
                    {
                        try
                        {
                            DesignerServiceImpl.WithController(c => { c.DeletePolicy(token, policyId); return true; });
                        }
                        catch (Exception exc)
                        {
                            WrapException(exc);
                        }
                    }
                }
                return result;
            }
        }

        #endregion

        #region support

        private DataResult Download(string token, StorageType type, string id)
        {
            // The stored bytes are encoded by the storage type's EncodeContent to fill the string
            // Data.
            return Invoke<IRestStorageClient, DataResult>(token, (client, _) => new DataResult
            {
                Data = type.EncodeContent(client.Download(type, id))
            });
        }

        private ItemDescriptionsResult Upload(string token, StorageType type, string id, string data, UploadOptions options)
        {
            // The data string is decoded by the storage type's DecodeContent before upload; the
            // result always holds exactly one description.
            return Invoke<IRestStorageClient, ItemDescriptionsResult>(token, (client, services) => new ItemDescriptionsResult
            {
                ItemDescriptions = new[] { client.Upload(services.Get<IDocumentSession>(), type, id, type.DecodeContent(data), options) }
            });
        }

        /// <summary>
        /// The descriptions of the type that the document filter keeps, of the query's category
        /// (FilterBy: the name of a tag) and in the query's order (OrderBy: a description property,
        /// optionally followed by "desc"; by name otherwise). A failure is thrown as a fault.
        /// </summary>
        private ItemDescription[] SelectItems(string token, StorageType type, Query query, Func<JObject, bool> keep)
        {
            try
            {
                using (var session = GetServiceProvider(token).Get<IDocumentSession>())
                {
                    // Stored documents of the type are indexed by id so each listed description
                    // can be matched to its JSON value below.
                    var values = session.GetCollection(type.GetCollectionName()).Scan().ToDictionary(x => (string)x.Id, x => x.Value);
                    HashSet<string> tags = null;
                    // The tag set holds the ids of tags whose name equals FilterBy, ignoring case.
                    // If no tag has that name the set is empty and no item is selected.
                    if (query != null && !string.IsNullOrEmpty(query.FilterBy))
                    {
                        tags = new HashSet<string>(session.GetCollection<Tag>().Scan()
                            .Where(x => string.Equals(x.Value.Name, query.FilterBy, StringComparison.OrdinalIgnoreCase))
                            .Select(x => (string)x.Id), StringComparer.OrdinalIgnoreCase);
                    }

                    // A description is kept only if a stored document exists for its id, the
                    // optional filter accepts it and, when filtering by tag, its "Tags" array
                    // shares an id with the set; a missing array counts as empty.
                    var selected = session.GetList(type).Where(x =>
                    {
                        JObject value;
                        return values.TryGetValue(x.Id, out value) && (keep == null || keep(value)) &&
                            (tags == null || (value["Tags"] as JArray ?? new JArray()).Any(t => tags.Contains((string)t)));
                    });
                    // A null query orders by Name ascending.
                    return Order(selected, query == null ? null : query.OrderBy).ToArray();
                }
            }
            catch (Exception exc)
            {
                WrapException(exc);
                // WrapException's return value is dropped and the original exception is rethrown
                // with its stack.
                throw;
            }
        }

        private static IEnumerable<ItemDescription> Order(IEnumerable<ItemDescription> items, string orderBy)
        {
            // "LastModified desc" sorts by LastModified descending, "Size" sorts ascending, and
            // null or blank sorts by Name; any second word starting with "desc", such as
            // "DESCENDING", means descending.
            var parts = (orderBy ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var name = parts.Length > 0 ? parts[0] : "Name";
            var descending = parts.Length > 1 && parts[1].StartsWith("desc", StringComparison.OrdinalIgnoreCase);
            Func<ItemDescription, object> key = x =>
            {
                // The property is looked up on each item's runtime type, ignoring case; a name no
                // public property matches sorts by Name instead.
                var property = x.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                return property == null ? x.Name : property.GetValue(x, null);
            };
            // If either key is a string both compare as strings ignoring case, so a non-string key
            // becomes null and sorts first; otherwise the default comparer is used.
            var comparer = Comparer<object>.Create((a, b) =>
                a is string || b is string ? string.Compare(a as string, b as string, StringComparison.OrdinalIgnoreCase) : Comparer<object>.Default.Compare(a, b));
            return descending ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer);
        }

        /// <summary>
        /// The doubled braces are literal braces: FilterBy "Sales" with OrderBy "Name desc" gives
        /// "{FilterBy: Sales; OrderBy: Name desc}" for the trace.
        /// </summary>
        private static string Format(Query query) =>
            query == null ? "<null>" : string.Format("{{FilterBy: {0}; OrderBy: {1}}}", query.FilterBy, query.OrderBy);

        #endregion
    }
}
