using System.Net;
using System.ServiceModel;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common
{
	/// <summary>
	/// WCF Service Contract for service client (e.g. Silverlight/WPF)
	/// </summary>
	[ServiceContract(Namespace = "BRAREREN.MatchPoint.SharePoint.Api.ServiceApp")]
	public interface IApiService
	{
        #region mp360Config

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="token">The token.</param>
        /// <param name="userConfigToken">The user configuration token.</param>
        /// <returns></returns>
        [OperationContract]
		string GetConfig(string key, string token, string userConfigToken);

		/// <summary>
		/// Adds or updates the user configuration.
		/// </summary>
		/// <param name="version">The version.</param>
		/// <param name="json">The json.</param>
		/// <param name="token">The token.</param>
		/// <returns></returns>
		[OperationContract]
		string AddOrUpdateUserConfig(string version, string json, string token);

		/// <summary>
		/// Adds or updates the hub configuration.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="version">The version.</param>
		/// <param name="json">The json.</param>
		/// <param name="token">The token.</param>
		/// <returns></returns>
		[OperationContract]
		string AddOrUpdateHubConfig(string key, string version, string json, string token);

		/// <summary>
		/// Pings this instance.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string Ping();

		/// <summary>
		/// Ensures the tenant.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string EnsureTenant();

		/// <summary>
		/// Gets the versions.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string GetVersions(string key);

		/// <summary>
		/// Provisions the specified target web URL.
		/// </summary>
		/// <param name="targetWebUrl">The target web URL.</param>
		/// <param name="templateWebUrl">The template web URL.</param>
		/// <param name="templateContainer">The template container.</param>
		/// <param name="templateName">Name of the template.</param>
		/// <returns></returns>
		[OperationContract]
		string Provision(string targetWebUrl, string templateWebUrl, string templateContainer, string templateName);


		/// <summary>
		/// Gets the state of the provisioning.
		/// </summary>
		/// <param name="workspaceUrl">The workspace URL.</param>
		/// <returns></returns>
		[OperationContract]
		string GetProvisioningState(string workspaceUrl);

        /// <summary>
		/// Requests the Governance subscription for the specified web.
		/// </summary>		
		/// <returns></returns>
		[OperationContract]
		string GetGovernanceSubscription();

        #endregion mp360Config

        #region mp360Workspaces
        
        /// <summary>
		/// Gets the status for a workspace with the specified URL.
		/// </summary>
		/// <param name="targetWebUrl">The target web URL.</param>
        /// <param name="headers">The headers.</param>
        /// <returns></returns>
		[OperationContract]
        string GetWorkspaceStatus(string targetWebUrl, WebHeaderCollection headers);

		/// <summary>
		/// Gets a workspace with the specified URL.
		/// </summary>
		/// <param name="targetWebUrl">The target web URL.</param>
		/// <returns></returns>
		[OperationContract]
		string GetWorkspace(string targetWebUrl);

		/// <summary>
		/// Gets the workspace field values.
		/// </summary>
		/// <param name="targetWebUrl">The target web URL.</param>
		/// <returns></returns>
		[OperationContract]
		string GetWorkspaceFieldValues(string targetWebUrl);

		/// <summary>
		/// Gets the workspace roles.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string GetWorkspaceRoles();

		/// <summary>
		/// Gets the UI capabilities.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string GetUICapabilities();

		/// <summary>
		/// Searches the workspace configs.
		/// </summary>
		/// <param name="mode">The mode.</param>
		/// <param name="orderBy">The order by.</param>
		/// <param name="take">The take.</param>
		/// <param name="skip">The skip.</param>
		/// <param name="lcid">The LCID.</param>
		/// <param name="direction">The direction.</param>
		/// <param name="query">The query.</param>
		/// <returns></returns>
        [OperationContract]
		string SearchWorkspaceConfigs(string mode, string orderBy, int take, int skip, int lcid, string direction, string query);

        /// <summary>
        /// Adds the or update role assignments.
        /// </summary>
        /// <param name="typeKey">The type key.</param>
        /// <param name="json">The json.</param>
        /// <returns></returns>
        [OperationContract]
        string AddOrUpdateRoleAssignments(string typeKey, string json);

        /// <summary>
        /// Adds the or update workspace configuration.
        /// </summary>
        /// <param name="typeKey">The type key.</param>
        /// <param name="json">The json.</param>
        /// <returns></returns>
        [OperationContract]
        string AddOrUpdateWorkspaceConfig(string typeKey, string json);

		/// <summary>
		/// Deletes the workspace configuration.
		/// </summary>
		/// <param name="typeKey">The type key.</param>
		/// <returns></returns>
		[OperationContract]
		string DeleteWorkspaceConfig(string typeKey);

		/// <summary>
		/// Creates the or update workspace.
		/// </summary>
		/// <param name="targetWebUrl">The target web URL.</param>
		/// <param name="payload">The workspace.</param>
		/// <param name="headers">The headers.</param>
		/// <returns></returns>
		[OperationContract]
		string CreateOrUpdateWorkspace(string targetWebUrl, string payload, WebHeaderCollection headers);

		/// <summary>
		/// Deletes the workspace.
		/// </summary>
		/// <param name="targetWebUrl">The target web URL.</param>
		/// <param name="lcid">The LCID.</param>
		/// <param name="headers">The headers.</param>
		/// <returns></returns>
		[OperationContract]
		string DeleteWorkspace(string targetWebUrl, int lcid, WebHeaderCollection headers);

		/// <summary>
		/// Approves the workspace.
		/// </summary>
		/// <param name="shortGuid">The short unique identifier.</param>
		/// <param name="payload">The payload.</param>
		/// <returns></returns>
		[OperationContract]
        string ApproveWorkspace(string shortGuid, string payload, WebHeaderCollection headers);

		/// <summary>
		/// Rejects the workspace.
		/// </summary>
		/// <param name="shortGuid">The short unique identifier.</param>
        /// <param name="payload">The payload.</param>
		/// <returns></returns>
		[OperationContract]
        string RejectWorkspace(string shortGuid, string payload, WebHeaderCollection headers);

		/// <summary>
		/// Requests the workspace.
		/// </summary>
		/// <param name="targetWebUrl">The target web URL.</param>
		/// <param name="payload">The payload.</param>
        /// <param name="headers"></param>
        /// <returns></returns>
		[OperationContract]
        string RequestWorkspace(string targetWebUrl, string payload, WebHeaderCollection headers);

		/// <summary>
		/// Gets my requests.
		/// </summary>
        /// <param name="lcid">The LCID</param>
		/// <returns></returns>
		[OperationContract]
		string GetMyRequests(int lcid);

		/// <summary>
		/// Gets the pending requests.
		/// </summary>
		/// <param name="lcid">The LCID.</param>
		/// <returns></returns>
		[OperationContract]
		string GetPendingRequests(int lcid);

		/// <summary>
		/// Gets the configuration for the workspace with the specified Config ID.
		/// </summary>
		/// <param name="typeKey">The type key.</param>
        /// <returns></returns>
		[OperationContract]
		string GetWorkspaceConfig(string typeKey);

        /// <summary>
        /// Determines whether a site exist.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
	    [OperationContract]
        string DoesSiteExist(string url);

        #endregion mp360Workspaces

        #region mp360Metadata
        /// <summary>
		/// Gets the metadata configs.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string GetMetadataConfigs();

		/// <summary>
		/// Gets the metadata config for site.
		/// </summary>
		/// <param name="siteUrl">The site URL.</param>
        /// <returns></returns>
		[OperationContract]
        string GetMetadataConfigForSite(string siteUrl);

		/// <summary>
		/// Adds the metadata config.
		/// </summary>
		/// <param name="json">The json.</param>
		/// <returns></returns>
        [OperationContract]
        string AddMetadataConfig(string json);

		/// <summary>
		/// Gets the metadata roles.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string GetMetadataRoles();

		/// <summary>
		/// Updates the metadata configuration.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="json">The json.</param>
		/// <returns></returns>
		[OperationContract]
		string UpdateMetadataConfig(string key, string json);

		/// <summary>
		/// Gets the string assignments.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="headers">The string value.</param>
		/// <returns></returns>
		[OperationContract]
		string GetUrlAssignments(string key, WebHeaderCollection headers);
		
		/// <summary>
		/// Adds the string assignment.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="json">The json.</param>
		/// <param name="headers">The headers.</param>
		/// <returns></returns>
		[OperationContract]
		string AddUrlAssignment(string key, string json, WebHeaderCollection headers);

		/// <summary>
		/// Deletes the string assignment.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="json">The json.</param>
		/// <param name="headers">The headers.</param>
		/// <returns></returns>
		[OperationContract]
		string DeleteUrlAssignment(string key, string json, WebHeaderCollection headers);

		/// <summary>
		/// Gets the sites.
		/// </summary>
		/// <returns></returns>
		[OperationContract]
		string GetSites();
		
		/// <summary>
		/// Gets the resources.
		/// </summary>
		/// <param name="url">The URL.</param>
        /// <returns></returns>
		[OperationContract]
        string GetResources(string url);

		/// <summary>
		/// Updates the web hook subscription.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <returns></returns>
		[OperationContract]
		string UpdateWebHookSubscription(string url);

        /// <summary>
        /// Deletes the web hook subscription.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        [OperationContract]
	    string DeleteWebHookSubscription(string url);

        /// <summary>
        /// Gets the metadata jobs.
        /// </summary>
        /// <param name="siteUrl">The site URL.</param>
	    /// <returns></returns>
	    [OperationContract]
        string GetMetadataJobs(string siteUrl);

	    /// <summary>
	    /// Gets the metadata job result.
	    /// </summary>
	    /// <param name="id">The identifier.</param>
	    /// <returns></returns>
	    [OperationContract]
	    string GetMetadataJobResult(string id);

		/// <summary>
		/// Runs the metadata job now.
		/// </summary>
		/// <param name="isDryRun">if set to <c>true</c> [is dry run].</param>
		/// <param name="url">The URL.</param>
		/// <param name="jobMode">The job mode.</param>
		/// <returns></returns>
		[OperationContract]
		string RunMetadataJobNow(bool isDryRun, string url, string jobMode);

        /// <summary>
        /// Metadatas the web hook callback.
        /// </summary>
        /// <param name="validationToken">The validation token.</param>
        /// <param name="json">The json.</param>
        /// <returns></returns>
        [OperationContract]
        string MetadataWebHookCallback(string validationToken, string json);

        /// <summary>
        /// Gets the metadata maintenance jobs.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        string GetMetadataMaintenanceJobs();

        /// <summary>
        /// Gets the metadata maintenance job result.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        [OperationContract]
        string GetMetadataMaintenanceJobResult(string id);
        #endregion

        #region Publishing

        /// <summary>
        /// Get the publishing sync resource.
        /// </summary>
        /// <param name="webUrl">Web URL of the web.</param>
        /// <param name="listId">The ID of the list.</param>
        [OperationContract]
        string GetPublishingResource(string webUrl, string listId);

        /// <summary>
        /// Synchronize publishing items.
        /// </summary>
        /// <param name="webUrl">Web URL of the web.</param>
        /// <param name="listId">The ID of the list.</param>
        [OperationContract]
        string SyncPublishingItems(string webUrl, string listId);

        /// <summary>
        /// Disables governance publishing for the given resource.
        /// </summary>
        /// <param name="webUrl">Web URL of the web.</param>
        /// <param name="listId">The ID of the list.</param>
        [OperationContract]
        string DisablePublishing(string webUrl, string listId);

        /// <summary>
        /// Enables governance publishing for the given resource    
        /// </summary>
        /// <param name="webUrl">Web URL of the web.</param>
        /// <param name="listId">The ID of the list.</param>
        [OperationContract]
        string EnablePublishing(string webUrl, string listId);

        /// <summary>
        /// The web-hook callback for publishing events.
        /// </summary>
        /// <param name="validationToken">The validation token.</param>
        /// <param name="requestBody">The request body.</param>
        [OperationContract]
        string PublishingWebHookCallback(string validationToken, string requestBody);

        #endregion Publishing

        #region Revisions

        /// <summary>
        /// Get the revisions sync resource.
        /// </summary>
        /// <param name="webUrl">Web URL of the web.</param>
        /// <param name="listId">The ID of the list.</param>
        [OperationContract]
        string GetRevisionsResource(string webUrl, string listId);

        /// <summary>
        /// Synchronize revision items.
        /// </summary>
        /// <param name="webUrl">Web URL of the web.</param>
        /// <param name="listId">The ID of the list.</param>
        [OperationContract]
        string SyncRevisionsItems(string webUrl, string listId);


        /// <summary>
        /// Disables governance revisions for the given resource.
        /// </summary>
        /// <param name="webUrl">The web URL.</param>
        /// <param name="listId">The list ID (optional)</param>
        [OperationContract]
        string DisableRevisions(string webUrl, string listId);

        /// <summary>
        /// Enables governance revisions for the given resource.
        /// </summary>
        /// <param name="webUrl">The web URL.</param>
        /// <param name="listId">The list ID (optional)</param>
        /// <param name="interval">The revisions interval (optional)</param>
        [OperationContract]
        string EnableRevisions(string webUrl, string listId, int interval);

        /// <summary>
        /// Updates the revision for the item with the given id.
        /// </summary>
        /// <param name="webUrl">The web URL.</param>
        /// <param name="listId">The list ID (optional)</param>
        /// <param name="requestBody">The request body.</param>
        [OperationContract]
        string UpdateRevisionsItem(string webUrl, string listId, string requestBody);

        /// <summary>
        /// Get the revisions notifications for the given web.
        /// </summary>
        /// <param name="webUrl">The web URL.</param>
        [OperationContract]
        string GetNotifications(string webUrl);

        /// <summary>
        /// The web-hook callback for revision events.
        /// </summary>
        /// <param name="validationToken">The validation token.</param>
        /// <param name="requestBody">The request body.</param>
        [OperationContract]
        string RevisionsWebHookCallback(string validationToken, string requestBody);

        #endregion Revisions
    }
}
