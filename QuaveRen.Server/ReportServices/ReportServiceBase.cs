/*
 * Implements the shared logic for the report and designer services. This covers login and logout
 * with optional auditing, queuing of render, export, relayout and parameter jobs, request status
 * and cancellation, capabilities and permissions, and storage list, update and delete. Each
 * token-based call builds a fresh service provider for that token. It then wraps the token in a
 * `UserInfo` and returns a result object. In that result, `IsAuthenticated` comes from the user,
 * and any exception raised during the work is stored in `Error` rather than thrown. Null or
 * wrong-typed arguments are still thrown to the caller. `RequestSource` and `Diag` switch on
 * whether the instance is a `DesignerServiceImpl`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Errors;
using QuaveRen.Server.ReportServices.Remoting;
using QuaveRen.Server.ReportServices.Resources;
using QuaveRen.Server.ReportServices.Security;
using QuaveRen.Server.ReportServices.Servicing;
using QuaveRen.Server.ReportServices.Utilities;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Client;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using ExportOptions = QuaveRen.Server.ReportServices.Contracts.ExportOptions;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// Class providing ReportService logic.
    /// </summary>
    public class ReportServiceBase
    {
        private static AuditConfiguration AuditConfiguration
        {
            // A new configuration proxy is created on every read. This means the audit switch is
            // evaluated again for each call.
            get { return new AuditConfiguration(ControllerProxyFactory.Create<IConfiguration>()); }
        }
        protected static bool IsAuditEnabled
        {
            get { return AuditConfiguration.IsTurnedOn; }
        }

        protected AuditRequestSource RequestSource
        {
            // Audit records and controller calls are tagged as Designer only for
            // `DesignerServiceImpl` instances. Every other subclass is tagged as ReportService.
            get { return this is DesignerServiceImpl ? AuditRequestSource.Designer : AuditRequestSource.ReportService; }
        }

        #region authentication

        private ISecurityProvider GetSecurityProvider()
        {
            // Uses an empty token because the security provider entry does not depend on the
            // caller's token.
            return GetServiceProvider("").Get<ISecurityProvider>();
        }

        /// <summary>
        /// Login use token to associate support all operation
        /// </summary>
        public string Login(string username, string password, string custom, bool isPersistent)
        {
            using (TraceBlock("Login"))
            {
                var securityService = GetSecurityProvider();
                // A null or empty token means the credentials were rejected.
                string token = securityService.CreateToken(username, password, custom);

                if (IsAuditEnabled)
                {
                    bool isSuccess = !String.IsNullOrEmpty(token);
                    // On failure there is no token to look a user up by. The audit record then
                    // carries only the supplied user name.
                    var userDescription = isSuccess
                                              ? securityService.GetUserDescription(token)
                                              : new UserDescription {FriendlyUserName = username};
                    Audit(AuditActionType.Login, userDescription, isSuccess);
                }

                return token;
            }
        }

        /// <summary>
        /// Check if logged in.
        /// </summary>
        public bool IsLoggedIn(string token)
        {
            return GetSecurityProvider().ValidateToken(token);
        }
 
        public void Logout(string token)
        {
            var securityService = GetSecurityProvider();

            if (IsAuditEnabled)
                 Audit(AuditActionType.Logout, securityService.GetUserDescription(token), true);

            securityService.DisposeToken(token);
        }

        #endregion
        #region auditing

        /// <summary>
        /// `userDescription` must not be null, because its name and email are read directly. Each
        /// record gets a new GUID as its id.
        /// </summary>
        private void Audit(AuditActionType actionType, UserDescription userDescription, bool isSuccess)
        {
            var logger = GetServiceProvider("").Get<IAuditingService>();
            var operationContext = new RequestOperationContext
                                       {
                                           ActionType = actionType,
                                           RequestSource = RequestSource,
                                           User = userDescription.FriendlyUserName,
                                           Email = userDescription.Email,
                                           Details = isSuccess ? "Success" : "Fail"
                                       };
            var auditRecord = new AuditRecord
            {
                Id = Guid.NewGuid().ToString(),
                OperationContext = operationContext
            };

            logger.Log(auditRecord);
        }

        #endregion

        #region reports

        /// <summary>
        /// Shared path for the job-queuing methods. The `UserInfo` is built outside the `try`, so
        /// its exceptions reach the caller. `IsAuthenticated` is set before the job runs, so it is
        /// present even when `Error` is filled. Any exception from the facade or the job delegate
        /// becomes `result.Error`.
        /// </summary>
        private RequestResult EnqueueJob(string token, Func<ControllerServiceFacade, UserInfo, RequestInfo> enqueue)
        {
            var serviceProvider = GetServiceProvider(token);
            var user = new UserInfo(token, serviceProvider);
            var result = new RequestResult { IsAuthenticated = user.IsAuthenticated };
            try
            {
                var ctrl = GetControllerService(serviceProvider);
                result.Info = enqueue(ctrl, user);
            }
            catch (Exception exc)
            {
                result.Error = WrapException(exc);
            }

            return result;
        }

        /// <summary>
        /// Run a report.
        /// </summary>
        public RequestResult RenderReport(string token, ReportDescription description, RenderOptions options)
        {
            // These argument checks throw straight to the caller. They are not wrapped into a
            // result.
            if (description == null) throw new ArgumentNullException("description");
            if (options == null) throw new ArgumentNullException("options");

            using (TraceBlock("RenderReport", description.Id, options.Extension))
                return EnqueueJob(token, (ctrl, user) => ctrl.RenderReport(user, description, options));
        }
        /// <summary>
        /// Export a document.
        /// </summary>
        public RequestResult ExportDocument(string token, ReportDescription description, ExportOptions options)
        {
            if (description == null) throw new ArgumentNullException("description");
            if (options == null) throw new ArgumentNullException("options");

            using (TraceBlock("ExportDocument", description.Id, options.DocumentId, options.Extension))
                return EnqueueJob(token, (ctrl, user) => ctrl.ExportDocument(user, description, options));
        }

        /// <summary>
        /// Relayout a document.
        /// </summary>
        public RequestResult RelayoutDocument(string token, ReportDescription description, RelayoutOptions options)
        {
            if (description == null) throw new ArgumentNullException("description");
            if (options == null) throw new ArgumentNullException("options");

            // A relayout is sent as an export of the existing document to the DDF extension.
            // `OmitLayout` is set to false so the layout is produced.
            var exportOptions = new ExportOptions
            {
                DocumentId = options.DocumentId,
                Extension = "DDF",
                InteractivityState = options.InteractivityState,
                ExtensionSettings = new Dictionary<string, string> {{"OmitLayout", "false"}}
            };

            using (TraceBlock("RelayoutDocument", description.Id, options.DocumentId))
                return EnqueueJob(token, (ctrl, user) => ctrl.ExportDocument(user, description, exportOptions));
        }

        /// <summary>
        /// Follows the same provider, user and error-wrapping pattern as `EnqueueJob`. It returns a
        /// plain `Result` because cancelling yields no request info.
        /// </summary>
        public Result CancelRequest(string token, string id)
        {
            using (TraceBlock("CancelReport", id))
            {
                IServiceProvider serviceProvider = GetServiceProvider(token);
                UserInfo user = new UserInfo(token, serviceProvider);
                Result result = new Result { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    GetControllerService(serviceProvider).CancelRequest(id);
                }
                catch (Exception exc)
                {
                    result.Error = WrapException(exc);
                }

                return result;
            }
        }

        /// <summary>
        /// Get request status.
        /// </summary>
        public RequestResult GetRequestStatus(string token, string requestId)
        {
            using (TraceBlock("GetRequestStatus", requestId))
            {
                IServiceProvider serviceProvider = GetServiceProvider(token);
                UserInfo user = new UserInfo(token, serviceProvider);
                RequestResult result = new RequestResult { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    result.Info = RequestStatusResolver.GetRequestStatus(
                        serviceProvider.Get<Journal.IJournal>(),
                        new Guid(requestId));
                }
                catch (Exception exc)
                {
                    result.Error = WrapException(exc);
                }

                return result;
            }
        }

        /// <summary>
        /// Resolves report parameters.
        /// </summary>
        public RequestResult ResolveParameters(string token, ReportDescription description, RenderOptions options)
        {
            if (description == null) throw new ArgumentNullException("description");
            if (options == null) throw new ArgumentNullException("options");

            using (TraceBlock("ResolveParameters", description.Id, options.Extension))
                return EnqueueJob(token, (ctrl, user) => ctrl.ResolveParameters(user, description, options));
        }

        #endregion
        #region miscelanious

        internal ControllerServiceFacade GetControllerService(IServiceProvider serviceProvider)
        {
            // A new facade is created per call and bound to this provider and request source.
            return new ControllerServiceFacade(serviceProvider, RequestSource);
        }

        /// <summary>
        /// Sets up provider for dependency injection.
        /// </summary>
        protected IServiceProvider GetServiceProvider(string token)
        {
            // Every call gets its own provider, so services such as the storage session are never
            // reused across requests.
            return DesignerServiceProvider.Create(token, RequestSource);
        }

        protected DiagContext Diag
        {
            get { return this is DesignerServiceImpl ? DiagContext.Designer : DiagContext.ReportService; }
        }

        /// <summary>
        /// Initialize a trace block to start logging method invocations.
        /// </summary>
        protected IDisposable TraceBlock(string method, params object[] args)
        {
            // The block records the method name and arguments under the current diagnostic
            // context. It ends when the returned object is disposed.
            return new MethodTraceBlock(Diag, GetType(), method, args);
        }

        internal Error WrapException(Exception e)
        {
            // A `SystemException` thrown while tracing or logging is swallowed so an error object
            // is still returned. Exceptions of other kinds from logging would escape.
            try
            {
                Diag.TraceError("{0} error occured. Error: {1}", GetType().Name, e.ToString());
                LogsStorage.Log(e);
            }
            catch (SystemException)
            {
                // just to make sure exception won't be raised during the try
            }

            // Added catch for communication error with seperate message to notify user if connection with AR8 is down
            if (e is System.ServiceModel.EndpointNotFoundException)
                return new ExceptionError()
                {
                    Name = "Communication Error",
                    Description = "QuaveRen 8 Server service could not be reached. Please try again" +
                        " later. If the problem persists, contact your system administrator.",
                    Exception = new ExceptionDetail(e),
                    NonCritical = true
                };
            // Any exception other than an unreachable endpoint is converted by the general
            // `ConvertToError` mapping.
            return e.ConvertToError();
        }

        #endregion
        #region security/permissions

        public UserCapabilitiesResult GetUserCapabilities(string token)
        {
            using (TraceBlock("GetUserCapabilities"))
            {
                IServiceProvider serviceProvider = GetServiceProvider(token);
                UserInfo user = new UserInfo(token, serviceProvider);
                UserCapabilitiesResult result = new UserCapabilitiesResult { IsAuthenticated = user.IsAuthenticated };

                try
                {
                    result.Capabilities = user.GetCapabilities();
                }
                catch (Exception exc)
                {
                    result.Error = WrapException(exc);
                }

                return result;
            }
        }

        public ResourcePermissionsResult GetResourcePermissions(string token, DescriptionType type, string id)
        {
            // These `DescriptionType` overloads only map the type to a `StorageType` and delegate
            // to the storage-typed methods.
            return GetResourcePermissions(token, type.ToStorageType(), id);
        }

        public ResourcePermissionsResult SetResourcePermissions(string token, DescriptionType type, string id, PermissionRecord[] permissions)
        {
            return SetResourcePermissions(token, type.ToStorageType(), id, permissions);
        }

        public ResourcePermissionsResult GetResourcePermissions(string token, StorageType type, string id)
        {
            using (TraceBlock("GetResourcePermissions", type, id))
            {
                IServiceProvider serviceProvider = GetServiceProvider(token);
                UserInfo user = new UserInfo(token, serviceProvider);
                ResourcePermissionsResult result = new ResourcePermissionsResult
                {
                    IsAuthenticated = user.IsAuthenticated
                };

                try
                {
                    // When reading, ownership and permissions are queried independently. If the
                    // ownership check throws, `Permissions` stays unset.
                    result.IsOwner = IsOwner(user, serviceProvider, type, id);
                    result.Permissions = user.GetPermissions(type, id);
                }
                catch (Exception exc)
                {
                    result.Error = WrapException(exc);
                }

                return result;
            }
        }

        public ResourcePermissionsResult SetResourcePermissions(string token, StorageType type, string id, PermissionRecord[] permissions)
        {
            using (TraceBlock("SetResourcePermissions", type, id, "<permissions>"))
            {
                IServiceProvider serviceProvider = GetServiceProvider(token);
                UserInfo user = new UserInfo(token, serviceProvider);
                ResourcePermissionsResult result = new ResourcePermissionsResult
                {
                    IsAuthenticated = user.IsAuthenticated
                };

                try
                {
                    // Permissions are written first, so the ownership check afterwards reads the
                    // description after the change. If the write throws, `IsOwner` keeps its
                    // default of false.
                    result.Permissions = user.SetPermissions(type, id, permissions);
                    result.IsOwner = IsOwner(user, serviceProvider, type, id);
                }
                catch (Exception exc)
                {
                    result.Error = WrapException(exc);
                }

                return result;
            }
        }

        /// <summary>
        /// Ownership needs two things: the caller's rights on the description include
        /// `ChangePermission`, and `CreatedBy` matches the user name ignoring case. For example,
        /// CreatedBy "admin" and user "ADMIN" with that right gives true. An access-denied error
        /// gives false. Other storage errors propagate to the calling method's catch. The session
        /// is disposed when the check ends.
        /// </summary>
        private static bool IsOwner(IUser user, IServiceProvider serviceProvider, StorageType type, string id)
        {
            using (IDocumentSession storage = serviceProvider.Get<IDocumentSession>())
            {
                try
                {
                    var description = storage.GetDescription(type, id);
                    return (description.Permissions & Permission.ChangePermission) != 0 &&
                        String.Equals(description.CreatedBy, user.Name, StringComparison.InvariantCultureIgnoreCase);
                }
                catch (AccessDeniedException)
                {
                    // ignore storage level authorization exception
                    return false;
                }
            }
        }

        #endregion
        #region storage

        /// <summary>
        /// Generic storage call. It resolves `TSvc` from a fresh provider, runs `invoke`, and
        /// disposes the service afterwards. `IsAuthenticated` is stamped onto whatever result the
        /// delegate returns. On any exception a new `T` is built holding the wrapped error instead.
        /// The `UserInfo` is created outside the `try`, so its failures reach the caller.
        /// </summary>
        protected T Invoke<TSvc, T>(string token, Func<TSvc, IServiceProvider, T> invoke)
            where T : Result, new()
            where TSvc : class, IDisposable
        {
            var serviceProvider = GetServiceProvider(token);
            var user = new UserInfo(token, serviceProvider);

            try
            {
                using (var svc = serviceProvider.Get<TSvc>())
                {
                    var result = invoke(svc, serviceProvider);
                    result.IsAuthenticated = user.IsAuthenticated;
                    return result;
                }
            }
            catch (Exception exc)
            {
                var result = new T();
                result.IsAuthenticated = user.IsAuthenticated;
                result.Error = WrapException(exc);
                return result;
            }
        }

        public ItemDescriptionsResult GetList(string token, StorageType type, DescriptionFilter filter)
        {
            using (TraceBlock("GetList", type, filter))
            {
                return Invoke<IDocumentSession, ItemDescriptionsResult>(
                    token,
                    (storage, _) => new ItemDescriptionsResult { ItemDescriptions = GetList(storage, type, filter) });
            }
        }

        private static ItemDescription[] GetList(IDocumentSession storage, StorageType type, DescriptionFilter filter)
        {
            // A `ReportVersionFilter` returns that report's revisions and ignores `type`. Any
            // other filter, including null, falls through to a plain list of the given storage
            // type.
            var versionFilter = filter as ReportVersionFilter;
            if (versionFilter != null)
            {
                return storage.GetRevisions<ReportVersionDescription>(versionFilter.ReportId)
                              .Cast<ItemDescription>()
                              .ToArray();
            }
            return storage.GetList(type);
        }

        public ItemDescriptionsResult SetReportDescription(string token, ReportDescription description)
        {
            // A null description throws here, before any storage call is made.
            if (description == null)
                throw new ArgumentNullException("description", SR.ReportService_ReportDescription_NullException);

            var result = SetDescription(token, description);
            // Only `IsAuthenticated` and `Error` are copied, so `ItemDescriptions` is left unset.
            return new ItemDescriptionsResult { IsAuthenticated = result.IsAuthenticated, Error = result.Error };
        }

        public Result SetDescription(string token, ItemDescription itemDescription)
        {
            // Null also fails this `is` test, so a null description throws
            // `InvalidOperationException` rather than `ArgumentNullException`.
            if (!(itemDescription is ReportDescription))
                throw new InvalidOperationException("The description should belong to ReportDescription type.");

            using (TraceBlock("SetDescription", itemDescription.Id))
            {
                return Invoke<IDocumentSession, Result>(
                    token,
                    (storage, _) =>
                    {
                        storage.SetDescription(itemDescription);
                        return new Result();
                    });
            }
        }

        public DataResult DeleteReport(string token, string id)
        {
            using (TraceBlock("DeleteReport", id))
            {
                return Invoke<IDocumentSession, DataResult>(
                    token,
                    (session, services) =>
                    {
                        // The string id is converted to a `DocumentId` by explicit cast before the
                        // report is deleted.
                        session.Delete<Documents.Report>((DocumentId)id);
                        return new DataResult();
                    });
            }
        }

        #endregion
    }
}
