/*
 * Exposes the report service's public operations: signing in and out with optional auditing,
 * queueing render, export, relayout and parameter jobs, polling and cancelling requests, reading
 * and changing resource permissions, and listing, saving or deleting stored descriptions. Most
 * token-taking operations build a fresh service provider for that token, run inside a TraceBlock,
 * and return a result carrying the user's authentication state. Failures during the work are not
 * thrown. WrapException turns them into Error objects placed on the result, while argument checks
 * throw before any of this starts. Job requests share EnqueueJob and storage calls share Invoke.
 * Whether an instance is DesignerServiceImpl decides the request source and diagnostic context.
 */
using QuaveRen.Server.Auditing;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using QuaveRen.Server.ReportServices.Contracts.Results;
using QuaveRen.Server.ReportServices.Resources;
using QuaveRen.Server.ReportServices.Security;
using QuaveRen.Server.ReportServices.Servicing;
using QuaveRen.Server.ReportServices.Utilities;
using QuaveRen.Server.Security;
using System;
using System.Linq;
using System.ServiceModel;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.ReportServices
{
    public class ReportServiceBase
    {
        /// <summary>
        /// Builds a new AuditConfiguration over a new configuration proxy on every access, so each
        /// read of IsAuditEnabled goes through a fresh instance.
        /// </summary>
        private static AuditConfiguration AuditConfiguration =>
            new AuditConfiguration(Remoting.ControllerProxyFactory.Create<QuaveRen.Server.Configuration.IConfiguration>());

        protected static bool IsAuditEnabled => AuditConfiguration.IsTurnedOn;

        /// <summary>
        /// Instances of DesignerServiceImpl report Designer and every other instance reports
        /// Client. The value flows into audit records, the controller facade and every service
        /// provider built here.
        /// </summary>
        protected AuditRequestSource RequestSource => (this is DesignerServiceImpl) ? AuditRequestSource.Designer : AuditRequestSource.Client;

        /// <summary>
        /// Uses an empty token because Login and Logout need the security provider before, or
        /// regardless of, any user session.
        /// </summary>
        private ISecurityProvider GetSecurityProvider() => this.GetServiceProvider("").Get<ISecurityProvider>();

        /// <summary>
        /// Returns whatever CreateToken produced. A null or empty token is treated as a failed
        /// sign-in only for auditing, and is still returned to the caller unchanged.
        /// </summary>
        public string Login(string username, string password, string custom, bool isPersistent)
        {
            using (TraceBlock(nameof(Login)))
            {
                var securityProvider = GetSecurityProvider();

                var token = securityProvider.CreateToken(username, password, custom);

                if (IsAuditEnabled)
                {
                    var result = !string.IsNullOrEmpty(token);
                    // A failed attempt has no token to look up, so the audit record carries only
                    // the name the caller supplied, and Email stays unset.
                    var userDescription = result ? securityProvider.GetUserDescription(token) : new UserDescription { FriendlyUserName = username };
                    Audit(AuditActionType.LogIn, userDescription, result);
                }

                return token;
            }
        }

        /// <summary>
        /// Unlike the other operations, this runs without a trace block and just reports the
        /// security provider's verdict on the token.
        /// </summary>
        public bool IsLoggedIn(string token) => this.GetSecurityProvider().ValidateToken(token);

        /// <summary>
        /// Runs without a trace block. When auditing is on, the log-off entry is always recorded as
        /// a success, whatever the token's state.
        /// </summary>
        public void Logout(string token)
        {
            var securityProvider = GetSecurityProvider();
            // The token is disposed after the audit lookup below, so GetUserDescription is called
            // with a token that is still valid.
            if (IsAuditEnabled)
            {
                var userDescription = securityProvider.GetUserDescription(token);
                Audit(AuditActionType.LogOff, userDescription, true);
            }

            securityProvider.DisposeToken(token);
        }

        /// <summary>
        /// Each record gets a fresh GUID as its id, and Details holds the text "Success" or "Fail".
        /// The auditing service is resolved with an empty token, independent of the audited user.
        /// </summary>
        private void Audit(AuditActionType actionType, UserDescription userDescription, bool isSuccess)
        {
            var auditService = this.GetServiceProvider("").Get<IAuditingService>();

            auditService.Log(new AuditRecord
            {
                Id = Guid.NewGuid().ToString(),
                OperationContext = new RequestOperationContext
                {
                    ActionType = actionType,
                    RequestSource = this.RequestSource,
                    User = userDescription.FriendlyUserName,
                    Email = userDescription.Email,
                    Details = isSuccess ? "Success" : "Fail"
                }
            });
        }

        protected Diagnostics.DiagContext Diag => this is DesignerServiceImpl ? Diagnostics.DiagContext.Designer : Diagnostics.DiagContext.ReportService;

        protected IDisposable TraceBlock(string method, params object[] args)
            => new Diagnostics.MethodTraceBlock(this.Diag, this.GetType(), method, args);

        /// <summary>
        /// Trace and log failures of type SystemException are swallowed so the original error is
        /// still converted and returned. Other exceptions thrown while logging escape to the
        /// caller. An unreachable endpoint becomes a non-critical "Communication Error". Everything
        /// else goes through ConvertToError.
        /// </summary>
        internal Error WrapException(Exception e)
        {
            try
            {
                Diag.TraceError("{0} error occured. Error: {1}", this.GetType().Name, e.ToString());
                LogsStorage.Log(e);
            }
            catch (System.SystemException) { }


            if (e is EndpointNotFoundException)
            {
                return new ExceptionError
                {
                    Name = "Communication Error",
                    Description = "QuaveRen 8 Server service could not be reached. Please try again later. If the problem persists, contact your system administrator.",
                    Exception = new ExceptionDetail(e),
                    NonCritical = true
                };
            }

            return e.ConvertToError();
        }

        /// <summary>
        /// The provider and UserInfo are created outside the try, so failures there reach the
        /// caller directly. Errors from building the facade or from the enqueue callback become
        /// result.Error. IsAuthenticated is set before the work, so it is reported even when
        /// enqueueing fails, and Info is set only on success.
        /// </summary>
        private RequestResult EnqueueJob(string token, Func<ControllerServiceFacade, UserInfo, RequestInfo> enqueue)
        {
            var serviceProvider = this.GetServiceProvider(token);
            var user = new UserInfo(token, serviceProvider);

            var result = new RequestResult { IsAuthenticated = user.IsAuthenticated };

            try
            {
                var ctrl = GetControllerService(serviceProvider);
                result.Info = enqueue(ctrl, user);
            }
            catch (Exception e)
            {
                result.Error = WrapException(e);
            }

            return result;
        }

        /// <summary>
        /// The null checks sit before the trace block and EnqueueJob, so a missing description or
        /// options throws ArgumentNullException instead of coming back as a wrapped Error. The same
        /// order holds for the export, relayout and parameter operations.
        /// </summary>
        public RequestResult RenderReport(string token, ReportDescription description, RenderOptions options)
        {
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (options == null) throw new ArgumentNullException(nameof(options));
            using (TraceBlock(nameof(RenderReport), description.Id, options.Extension))
            {
                return EnqueueJob(token, (ctrl, user) => ctrl.RenderReport(user, description, options));
            }
        }

        public RequestResult ExportDocument(string token, ReportDescription description, ExportOptions options)
        {
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (options == null) throw new ArgumentNullException(nameof(options));
            using (TraceBlock(nameof(ExportDocument), description.Id, options.DocumentId, options.Extension))
            {
                return EnqueueJob(token, (ctrl, user) => ctrl.ExportDocument(user, description, options));
            }
        }

        public RequestResult RelayoutDocument(string token, ReportDescription description, RelayoutOptions options)
        {
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (options == null) throw new ArgumentNullException(nameof(options));
            using (TraceBlock(nameof(RelayoutDocument), description.Id, options.DocumentId))
            {
                return EnqueueJob(token, (ctrl, user) => ctrl.RelyoutDocument(user, description, options));
            }
        }

        /// <summary>
        /// Follows the EnqueueJob pattern but returns a plain Result with no request info. Its
        /// trace block is labelled "CancelReport", so traces show that name rather than the method
        /// name.
        /// </summary>
        public Result CancelRequest(string token, string id)
        {
            using (TraceBlock("CancelReport", id))
            {
                var serviceProvider = this.GetServiceProvider(token);
                var user = new UserInfo(token, serviceProvider);

                var result = new Result { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    var ctrl = GetControllerService(serviceProvider);
                    ctrl.CancelRequest(id);
                }
                catch (Exception e)
                {
                    result.Error = WrapException(e);
                }

                return result;
            }
        }

        public RequestResult GetRequestStatus(string token, string requestId)
        {
            using (TraceBlock(nameof(GetRequestStatus), requestId))
            {
                var serviceProvider = this.GetServiceProvider(token);
                var user = new UserInfo(token, serviceProvider);

                var result = new RequestResult { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    // A requestId that is not a GUID makes the Guid constructor throw
                    // FormatException, and a null one throws ArgumentNullException. Both are
                    // caught and returned as result.Error.
                    result.Info = RequestStatusResolver.GetRequestStatus(serviceProvider.Get<Journal.IJournal>(), new Guid(requestId));
                }
                catch (Exception e)
                {
                    result.Error = WrapException(e);
                }

                return result;
            }
        }


        public RequestResult ResolveParameters(string token, ReportDescription description, RenderOptions options)
        {
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (options == null) throw new ArgumentNullException(nameof(options));
            using (TraceBlock(nameof(ResolveParameters), description.Id, options.Extension))
            {
                return EnqueueJob(token, (ctrl, user) => ctrl.ResolveParameters(user, description, options));
            }
        }

        public UserCapabilitiesResult GetUserCapabilities(string token)
        {
            using (TraceBlock(nameof(GetUserCapabilities)))
            {
                var serviceProvider = this.GetServiceProvider(token);
                var user = new UserInfo(token, serviceProvider);

                var result = new UserCapabilitiesResult { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    result.Capabilities = user.GetCapabilities();
                }
                catch (Exception e)
                {
                    result.Error = WrapException(e);
                }

                return result;
            }
        }

        /// <summary>
        /// Both DescriptionType overloads map the type with ToStorageType and delegate to the
        /// StorageType versions below.
        /// </summary>
        public ResourcePermissionsResult GetResourcePermissions(string token, DescriptionType type, string id)
            => this.GetResourcePermissions(token, type.ToStorageType(), id);

        public ResourcePermissionsResult SetResourcePermissions(string token, DescriptionType type, string id, PermissionRecord[] permissions)
            => this.SetResourcePermissions(token, type.ToStorageType(), id, permissions);

        public ResourcePermissionsResult GetResourcePermissions(string token, StorageType type, string id)
        {
            using (TraceBlock(nameof(GetResourcePermissions), type, id))
            {
                var serviceProvider = this.GetServiceProvider(token);
                var user = new UserInfo(token, serviceProvider);

                var result = new ResourcePermissionsResult { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    // Ownership is read before the permissions. If IsOwner throws, Permissions
                    // stays unset.
                    result.IsOwner = IsOwner(user, serviceProvider, type, id);
                    result.Permissions = user.GetPermissions(type, id);
                }
                catch (Exception e)
                {
                    result.Error = WrapException(e);
                }

                return result;
            }
        }

        public ResourcePermissionsResult SetResourcePermissions(string token, StorageType type, string id, PermissionRecord[] permissions)
        {
            using (TraceBlock(nameof(SetResourcePermissions), type, id, "<permissions>"))
            {
                var serviceProvider = this.GetServiceProvider(token);
                var user = new UserInfo(token, serviceProvider);

                var result = new ResourcePermissionsResult { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    // Permissions are written first, so IsOwner afterwards reflects the state
                    // after the change. If SetPermissions throws, IsOwner is never evaluated and
                    // keeps its default.
                    result.Permissions = user.SetPermissions(type, id, permissions);
                    result.IsOwner = IsOwner(user, serviceProvider, type, id);
                }
                catch (Exception e)
                {
                    result.Error = WrapException(e);
                }

                return result;
            }
        }

        /// <summary>
        /// Opens its own document session and disposes it on return. Ownership requires the
        /// description's Permissions value to have either of its two lowest bits set and CreatedBy
        /// to equal the user's name, ignoring case under invariant culture. An access-denied lookup
        /// yields false. Any other exception propagates to the caller, which wraps it.
        /// </summary>
        private static bool IsOwner(TeslaDb.Common.IUser user, IServiceProvider serviceProvider, StorageType type, string id)
        {
            using (var storage = serviceProvider.Get<TeslaDb.Common.IDocumentSession>())
            {
                try
                {
                    var description = DocumentStorageImpl.GetDescription(storage, type, id);
                    // For example, with Permissions 4 the masked value is 0, so the result is
                    // false even when the creator's name matches.
                    return (description.Permissions & 3) != 0 &&
                        string.Equals(description.CreatedBy, user.Name, StringComparison.InvariantCultureIgnoreCase);
                }
                catch (TeslaDb.Common.AccessDeniedException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A new facade is built per call from the caller's provider, carrying this instance's
        /// request source.
        /// </summary>
        internal ControllerServiceFacade GetControllerService(IServiceProvider serviceProvider)
            => new ControllerServiceFacade(serviceProvider, this.RequestSource);

        /// <summary>
        /// Every call creates a new provider bound to the given token and this instance's request
        /// source. Operations that need a different token call this again rather than reusing a
        /// provider.
        /// </summary>
        protected IServiceProvider GetServiceProvider(string token) => DesignerServiceProvider.Create(token, RequestSource);

        /// <summary>
        /// TSvc is resolved from the provider, handed to the callback, and disposed after it
        /// returns. The callback's IsAuthenticated is overwritten from UserInfo. Any exception
        /// inside the try, including one from resolving TSvc, yields a new T holding the wrapped
        /// error. Provider creation, Basic-token creation and UserInfo construction happen outside
        /// the try, so their failures propagate.
        /// </summary>
        protected T Invoke<TSvc, T>(string token, Func<TSvc, IServiceProvider, T> invoke)
            where T : Result, new()
            where TSvc : class, IDisposable
        {
            var serviceProvider = GetServiceProvider(token);
            // With no token, a token is created from Basic authentication credentials when a name
            // is present. The provider is then rebuilt with the new token, so the service and
            // UserInfo both see it.
            if (token == null)
            {
                // A token is created only when the scheme is Basic and a name is present.
                // Otherwise the token stays null and the call continues with the provider built
                // for null.
                var authInfo = AuthenticationInfo.Basic;
                if (authInfo.Scheme == AuthenticationScheme.Basic)
                {
                    if (!string.IsNullOrEmpty(authInfo.Name))
                    {
                        token = serviceProvider.Get<ISecurityProvider>().CreateToken(authInfo.Name, authInfo.Password, null);
                        serviceProvider = GetServiceProvider(token);
                    }
                }
            }

            var user = new UserInfo(token, serviceProvider);
            try
            {
                using (var service = serviceProvider.Get<TSvc>())
                {
                    var result = invoke(service, serviceProvider);
                    result.IsAuthenticated = user.IsAuthenticated;

                    return result;
                }
            }
            catch (Exception e)
            {
                var result = new T { IsAuthenticated = user.IsAuthenticated, Error = WrapException(e) };
                return result;
            }
        }

        public ItemDescriptionsResult GetList(string token, StorageType type, DescriptionFilter filter)
        {
            using (TraceBlock(nameof(GetList), type, filter))
            {
                // The document session is resolved as TSvc by Invoke and disposed after the list
                // is built.
                return Invoke(token, (TeslaDb.Common.IDocumentSession storage, IServiceProvider _) => new ItemDescriptionsResult { ItemDescriptions = GetList(storage, type, filter) });
            }
        }

        /// <summary>
        /// A ReportVersionFilter returns the stored revisions of its report, cast to
        /// ItemDescription, and ignores type. Any other filter, including null, falls through to
        /// listing everything of the given type, and the filter itself is not used.
        /// </summary>
        private static ItemDescription[] GetList(TeslaDb.Common.IDocumentSession storage, StorageType type, DescriptionFilter filter)
        {
            if (filter is ReportVersionFilter version)
            {
                return DocumentStorageImpl.GetRevisions<ReportVersionDescription>(storage, version.ReportId).Cast<ItemDescription>().ToArray();
            }
            else
            {
                return DocumentSessionExtensions.GetList(storage, type);
            }
        }

        /// <summary>
        /// Throws with a localized message on null. The plain Result from SetDescription is
        /// repackaged with its authentication flag and error, and ItemDescriptions is left unset.
        /// </summary>
        public ItemDescriptionsResult SetReportDescription(string token, ReportDescription description)
        {
            if (description == null)
                throw new ArgumentNullException(nameof(description), SR.ReportService_ReportDescription_NullException);

            var result = SetDescription(token, description);
            return new ItemDescriptionsResult { IsAuthenticated = result.IsAuthenticated, Error = result.Error };
        }

        public Result SetDescription(string token, ItemDescription itemDescription)
        {
            // The type check runs before the trace block and Invoke, so a wrong type escapes as an
            // exception. A null description also fails the check, giving InvalidOperationException
            // rather than ArgumentNullException.
            if (!(itemDescription is ReportDescription))
                throw new InvalidOperationException("The description should belong to ReportDescription type.");

            using (TraceBlock(nameof(SetDescription), itemDescription.Id))
            {
                return Invoke(token, (TeslaDb.Common.IDocumentSession storage, IServiceProvider _) => { DocumentStorageImpl.SetDescription(storage, itemDescription); return new Result(); });
            }
        }

        public DataResult DeleteReport(string token, string id)
        {
            using (TraceBlock(nameof(DeleteReport), id))
            {
                var result = Invoke(token, (TeslaDb.Common.IDocumentSession session, IServiceProvider services) =>
                {
                    // The id string is explicitly converted to DocumentId, and the document is
                    // deleted as a Report. On success an empty DataResult comes back, whose
                    // IsAuthenticated Invoke then fills in.
                    TeslaDb.Common.DocumentSessionExtensions.Delete<QuaveRen.Server.Documents.Report>(session, (TeslaDb.Common.DocumentId)id);
                    return new DataResult();
                });
                return result;
            }
        }
    }
}
