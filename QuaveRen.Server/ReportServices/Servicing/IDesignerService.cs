using System.ServiceModel;

using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.ReportServices.Contracts.Feedback;
using QuaveRen.Server.ReportServices.Contracts.Policy;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.ReportServices.Servicing
{
	/// <summary>
	/// Report designer service interface definition
	/// </summary>
	[ServiceContract(
		Name = "DesignerService",
		Namespace = "http://schemas.reportvendor.example/quaverenserver")]
	public interface IDesignerService
	{
		/// <summary>
		/// Log in user using given credentials
		/// </summary>
		/// <param name="username">The name of user</param>
		/// <param name="password">Password</param>
		/// <param name="custom">The reserved custom parameter.</param>
		/// <param name="isPersistent">Determines whether login should be persistent between browser sessions</param>
		/// <returns>Application entry token</returns>
		[OperationContract]
		string Login(string username, string password, string custom, bool isPersistent);

		/// <summary>
		/// Verify if user is logged in
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <returns>True if user is logged in; otherwise false</returns>
		[OperationContract]
		bool IsLoggedIn(string token);

		/// <summary>
		/// Log out user with given token
		/// </summary>
		/// <param name="token">The current session token</param>
		[OperationContract]
		void Logout(string token);

		/// <summary>
		/// Get user capabilities
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <returns>User capabilities description</returns>
		[OperationContract]
		UserCapabilitiesResult GetUserCapabilities(string token);

		/// <summary>
		/// Get list of item descriptions for given storage type according to filter
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="type">Storage type</param>
		/// <param name="filter">Item description filter parameters</param>
		/// <returns>List of item descriptions</returns>
		[OperationContract]
		ItemDescriptionsResult GetList(string token, StorageType type, DescriptionFilter filter);

		/// <summary>
		/// Gets the parameters for the specified report ID.
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="reportId">Report Id</param>
		/// <returns>List of Report Parameters</returns>
		[OperationContract]
		ReportParametersResult GetParameterList(string token, string reportId);

		/// <summary>
		/// Download item of specified type with given unique identifier
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="type">Storage type</param>
		/// <param name="ids">Identifiers of items</param>
		/// <returns>Returns data array of requested item and its description</returns>
		[OperationContract]
		DataArrayResult DownloadItem(string token, StorageType type, string[] ids);

		/// <summary>
		/// Upload an item of specified type with given item description and data
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="type">Storage type of uploaded item</param>
		/// <param name="itemDescription">Item description</param>
		/// <param name="data">Uploaded data</param>
		/// <returns>Item description of uploaded one</returns>
		[OperationContract]
		ItemDescriptionsResult UploadItem(string token, StorageType type, ItemDescription itemDescription, string data);

		/// <summary>
		/// Deletes item with given unique identifier
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="id">Item identifier</param>
		/// <returns>Returns operation result</returns>
		[OperationContract]
		DataResult DeleteReport(string token, string id);

		/// <summary>
		/// Sets description of the item
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="itemDescription">New item description</param>
		/// <returns>Returns operation result with error code and message</returns>
		[OperationContract]
		Result SetDescription(string token, ItemDescription itemDescription);

		/// <summary>
		/// Resolves parameters of the given report
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="description">Report description</param>
		/// <param name="options">Rendering options</param>
		/// <returns>Returns request result with a unique session identifier</returns>
		[OperationContract]
		RequestResult ResolveParameters(string token, ReportDescription description, RenderOptions options);

		/// <summary>
		/// Runs the rendering process with given report description and rendering options
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="description">Report description</param>
		/// <param name="options">Rendering options</param>
		/// <returns>Returns request result with a unique session identifier</returns>
		[OperationContract]
		RequestResult RenderReport(string token, ReportDescription description, RenderOptions options);

		/// <summary>
		/// Starts the relayout process on the rendered document generated with given report description and renlayout options.
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="description">Report description.</param>
		/// <param name="options">Relayout options.</param>
		/// <returns>Returns request result with a unique session identifier.</returns>
		[OperationContract]
		RequestResult RelayoutDocument(
			string token,
			ReportDescription description,
			RelayoutOptions options);

		/// <summary>
		/// Runs given report description and rendering options through the exporting process
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="description">Report description</param>
		/// <param name="options">Rendering options</param>
		/// <returns>Returns request result with a unique session identifier.</returns>
		[OperationContract]
		RequestResult ExportDocument(string token, ReportDescription description, ExportOptions options);

		/// <summary>
		/// Cancels any active request including rendering, exporting, etc.
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="id">Identifier of request to cancel</param>
		/// <returns>Returns request result with error message (if any)</returns>
		[OperationContract]
		Result CancelRequest(string token, string id);

		/// <summary>
		/// Gets the permissions for the specified resource identifier
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="type">Item storage type</param>
		/// <param name="id">Resource unique identifier</param>
		/// <returns>Returns info on resource and list of permissions associated with it</returns>
		[OperationContract]
		ResourcePermissionsResult GetResourcePermissions(string token, StorageType type, string id);

		/// <summary>
		/// Sets permissions for the specified resource identifier
		/// </summary>
		/// <param name="token">The current session token</param>
		/// <param name="type">Item storage type</param>
		/// <param name="id">Resource unique identifier</param>
		/// <param name="permissions">List of new permissions</param>
		/// <returns>Returns replied permission records</returns>
		[OperationContract]
		ResourcePermissionsResult SetResourcePermissions(
			string token, StorageType type, string id, PermissionRecord[] permissions);

		/// <summary>
		/// Submits the report bug with debug logs and other details schematic.
		/// </summary>
		/// <param name="token">The current session token.</param>
		/// <param name="report">The bug report.</param>
		[OperationContract]
		DataResult SubmitReport(string token, FeedbackReport report);

		/// <summary>
		/// Does lookup to get the data while executing model query in designer.
		/// </summary>
		/// <param name="token">The current session token.</param>
		/// <param name="modelId">The current Report model id present in ReportStore.</param>
		/// <param name="query">The model query.</param>
		[OperationContract]
		LookupResult DoLookup(string token, string modelId, string query);

		/// <summary>
		/// Gets all the policies for the given path.
		/// </summary>
		/// <param name="token">The current session token.</param>
		/// <param name="targetId">The id of the report</param>
		/// <returns>List of Policies created on target report</returns>
		[OperationContract]
		PolicyResult GetPolicies(string token, string targetId);

		/// <summary>
		/// Creates a Data processing policy.
		/// </summary>
		/// <param name="token">The current session token.</param>
		/// <param name="targetId">The target Id.</param>
		/// <param name="policyName">Name of policy</param>
		/// <param name="policyType">Type of policy</param>
		/// <param name="sharedPolicyTemplateId">unique id of the sharedPolicyTemplateId.</param>
		/// <returns>Returns operation result created on given report with error code and message</returns>
		[OperationContract]
		PolicyResult CreatePolicy(string token, string targetId, string policyName, PolicyType policyType, string sharedPolicyTemplateId);

		/// <summary>
		/// Saves the given Data processing policy.
		/// </summary>
		/// <param name="token">The current session token.</param>
		/// <param name="policy">The policy to save.</param>
		/// <returns>Returns operation result with error code and message</returns>
		[OperationContract]
		Result SavePolicy(string token, Policy policy);

		/// <summary>
		/// Deletes the given Data processing policy.
		/// </summary>
		/// <param name="token">The current session token.</param>
		/// <param name="targetId">The target Id.</param>
		/// <param name="policyId">The policy Id.</param>
		/// <returns>Returns operation result with error code and message</returns>
		[OperationContract]
		Result DeletePolicy(string token, string targetId, System.Guid policyId);

        /// <summary>
        /// Gets the history of policy executions
        /// </summary>
        /// <param name="token">The current session token.</param>
        /// <param name="targetId">The target Id.</param>
        /// <returns>List of PolicyHistory on given report</returns>
        [OperationContract]
        PolicyHistoryResult RetrieveHistory(string token, string targetId);
	}
}
