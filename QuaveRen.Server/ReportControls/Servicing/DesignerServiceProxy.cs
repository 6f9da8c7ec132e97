/*
 * Forwards every designer service operation to a remote designer service: each public method wraps
 * its arguments in a lambda and hands it to one of the private Call overloads. Each call fetches
 * the current remote endpoint from the base class, opens a fresh IDesignerServiceChannel with
 * CreateClient, runs the lambda and disposes the channel, so no channel is shared between calls.
 * Operations that take a security token pass the caller's token through ChooseSecurityToken, which
 * falls back to the token stored on the endpoint. ResolveSecurityToken is the base-class hook that
 * obtains such a token by logging in at a given address.
 */
using System;
using System.ServiceModel;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Feedback;
using QuaveRen.Server.ReportServices.Contracts.Policy;
using QuaveRen.Server.ReportServices.Runtime;
using QuaveRen.Server.ReportServices.Servicing;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.ReportControls.Servicing
{
    /// <summary>
    /// Faults returned to callers carry no exception details because IncludeExceptionDetailInFaults
    /// is false, and Namespace sets the XML namespace of the service.
    /// </summary>
    [ServiceBehavior(
		Namespace = "http://schemas.datadynamics.com/quaverenserver",
		IncludeExceptionDetailInFaults = false)]
    public class DesignerServiceProxy : ServiceProxyBase, IDesignerService
    {
        #region IDesignerService implementation

        #region IAuthenticationService implementation

        /// <summary>
        /// Uses the token-less Call overload, since no token exists before login, and passes back
        /// the remote service's returned string unchanged.
        /// </summary>
        public string Login(string username, string password, string custom, bool isPersistent)
        {
            return Call(client => client.Login(username, password, custom, isPersistent));
        }

        /// <summary>
        /// The (client, token) overload supplies the endpoint's stored token, so a null
        /// securityToken from the caller makes the remote check use that stored token instead.
        /// </summary>
        public bool IsLoggedIn(string securityToken)
        {
            return Call((client, token) =>
                    client.IsLoggedIn(ChooseSecurityToken(securityToken, token)));
        }

	    /// <summary>
	    /// Unlike the other token-taking methods, the token goes to the remote Logout as given,
	    /// with no fallback to the endpoint's stored token, so a null stays null.
	    /// </summary>
	    public void Logout(string token)
	    {
			Call(client => client.Logout(token));
	    }

	    #endregion

        #region IReportServicingService implementation
        public UserCapabilitiesResult GetUserCapabilities(string securityToken)
        {
            return Call((client, token) => 
                    client.GetUserCapabilities(ChooseSecurityToken(securityToken, token)));

        }

        public ItemDescriptionsResult GetList(string securityToken, StorageType type, DescriptionFilter filter)
        {
            return Call((client, token) => 
                    client.GetList(ChooseSecurityToken(securityToken, token), type, filter));
        }

        public ReportParametersResult GetParameterList(string securityToken, string reportId)
        {
            return Call((client, token) =>
                    client.GetParameterList(ChooseSecurityToken(securityToken, token), reportId));
        }

        /// <summary>
        /// The ids array is forwarded as is, with no check here for null or empty.
        /// </summary>
        public DataArrayResult DownloadItem(string securityToken, StorageType type, string[] ids)
        {
            return Call((client, token) =>
                    client.DownloadItem(ChooseSecurityToken(securityToken, token), type, ids));
        }

        public ItemDescriptionsResult UploadItem(string securityToken, StorageType type, ItemDescription itemDescription, string data)
        {
            return Call((client, token) =>
                    client.UploadItem(ChooseSecurityToken(securityToken, token), type, itemDescription, data));
        }

        public DataResult DeleteReport(string securityToken, string id)
        {
            return Call((client, token) =>
                    client.DeleteReport(ChooseSecurityToken(securityToken, token), id));   
        }

        public Result SetDescription(string securityToken, ItemDescription itemDescription)
        {
            return Call((client, token) => 
                    client.SetDescription(ChooseSecurityToken(securityToken, token), itemDescription));
        }
        #endregion

        #region IReportProcessingService implementation
        public RequestResult ResolveParameters(string securityToken, ReportDescription description, RenderOptions options)
        {
            return Call((client, token) =>
                    client.ResolveParameters(ChooseSecurityToken(securityToken, token), description, options));
        }

        public RequestResult RenderReport(string securityToken, ReportDescription description, RenderOptions options)
        {
            return Call((client, token) =>
                    client.RenderReport(ChooseSecurityToken(securityToken, token), description, options));
        }

        public RequestResult RelayoutDocument(string securityToken, ReportDescription description, RelayoutOptions options)
        {
            return Call((client, token) =>
                    client.RelayoutDocument(ChooseSecurityToken(securityToken, token), description, options));
        }

        public RequestResult ExportDocument(string securityToken, ReportDescription description, ExportOptions options)
        {
            return Call((client, token) =>
                    client.ExportDocument(ChooseSecurityToken(securityToken, token), description, options));
        }

        public Result CancelRequest(string securityToken, string id)
        {
            return Call((client, token) =>
                    client.CancelRequest(ChooseSecurityToken(securityToken, token), id));
        }
        #endregion

		/// <summary>
		/// The permission, feedback and lookup calls follow the same pattern: the caller's token
		/// first, the endpoint's token as fallback, and one channel per call.
		/// </summary>
		public ResourcePermissionsResult GetResourcePermissions(string securityToken, StorageType type, string id)
		{
			return Call((client, token) =>
					client.GetResourcePermissions(ChooseSecurityToken(securityToken, token), type, id));
		}

		public ResourcePermissionsResult SetResourcePermissions(string securityToken, StorageType type, string id, PermissionRecord[] permissions)
		{
			return Call((client, token) =>
					client.SetResourcePermissions(ChooseSecurityToken(securityToken, token), type, id, permissions));
		}

        public DataResult SubmitReport(string securityToken, FeedbackReport report)
        {
            return Call((client, token) =>
                    client.SubmitReport(ChooseSecurityToken(securityToken, token), report));
        }

		public LookupResult DoLookup(string securityToken, string modelId, string query)
		{
			return Call((client, token) =>
					client.DoLookup(ChooseSecurityToken(securityToken, token), modelId, query));
		}

        #region IPolicyService Members

        public PolicyResult GetPolicies(string securityToken, string targetId)
        {
            return Call((client, token) =>
                client.GetPolicies(ChooseSecurityToken(securityToken, token), targetId));
        }
        public PolicyResult CreatePolicy(string securityToken, string targetId, string policyName, PolicyType policyType, string sharedPolicyTemplateId)
        {
            return Call((client, token) =>
                client.CreatePolicy(ChooseSecurityToken(securityToken, token), targetId, policyName, policyType, sharedPolicyTemplateId));
        }
        public Result SavePolicy(string securityToken, Policy policy)
        {
            return Call((client, token) =>
                client.SavePolicy(ChooseSecurityToken(securityToken, token), policy));
        }

        public Result DeletePolicy(string securityToken, string targetId, Guid policyId)
        {
            return Call((client, token) =>
                client.DeletePolicy(ChooseSecurityToken(securityToken, token), targetId, policyId));
        }
        public PolicyHistoryResult RetrieveHistory(string securityToken, string targetId)
        {
            return Call((client, token) =>
                client.RetrieveHistory(ChooseSecurityToken(securityToken, token), targetId));
        }

        #endregion
        #endregion

        #region IServiceProxy implementation

        /// <summary>
        /// Logs in through a throwaway endpoint that holds only the address, passing null for the
        /// custom value and false for isPersistent, and returns the remote token. The channel is
        /// disposed as soon as Login returns. It uses neither RetrieveRemoteEndpoint nor a stored
        /// token, so it depends only on its arguments.
        /// </summary>
        protected override string ResolveSecurityToken(string address, string username, string password)
        {
            using (var client = CreateClient(new RemoteEndpoint {Address = address}))
                return client.Login(username, password, null, false);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the caller's token whenever it is non-null, even if it is empty; only a null
        /// caller token yields the server token. For example, (null, "s1") gives "s1" and ("c1",
        /// "s1") gives "c1".
        /// </summary>
        private static string ChooseSecurityToken(string clientToken, string serverToken)
        {
            return clientToken ?? serverToken;
        }

        /// <summary>
        /// Used for void operations. The endpoint is read before the channel is created, and the
        /// channel is disposed even when the action throws.
        /// </summary>
        private void Call(Action<IDesignerServiceChannel> action)
        {
            var remoteEndpoint = RetrieveRemoteEndpoint();

            using (var client = CreateClient(remoteEndpoint))
            {
                action(client);
            }
        }

        /// <summary>
        /// Works like the void overload but returns the action's result, which is computed before
        /// the using block disposes the channel.
        /// </summary>
        private T Call<T>(Func<IDesignerServiceChannel, T> action)
        {
            var remoteEndpoint = RetrieveRemoteEndpoint();

            using (var client = CreateClient(remoteEndpoint))
            {
                return action(client);
            }
        }

        private T Call<T>(Func<IDesignerServiceChannel, string, T> action)
        {
            var remoteEndpoint = RetrieveRemoteEndpoint();

            using (var client = CreateClient(remoteEndpoint))
            {
                // The endpoint's SecurityToken is handed to the lambda as the fallback token. It
                // comes from the same endpoint object the channel was built from, so both refer to
                // one remote service.
                return action(client, remoteEndpoint.SecurityToken);
            }
        }

        /// <summary>
        /// Closes the generic base-class CreateClient over IDesignerServiceChannel, so the Call
        /// overloads and ResolveSecurityToken share one construction path.
        /// </summary>
        private IDesignerServiceChannel CreateClient(RemoteEndpoint remoteEndpoint)
        {
            return CreateClient<IDesignerServiceChannel>(remoteEndpoint);
        }
        #endregion
    }
}
