namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp;

    /// <summary>
    /// Defines the <see cref="IApiService" />
    /// </summary>
    [ServiceContract]
    public interface IApiService
    {
        /// <summary>
        /// Defines the /ping endpoint as a GET query
        /// </summary>
        /// <returns>json containing information about the service</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/ping")]
        Stream Ping();

        /// <summary>
        /// Defines the /user/config endpoint as a POST query
        /// </summary>
        /// <param name="version">Defines the user config version</param>
        /// <param name="token">Defines the user config token</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/user/config/{version}/{token=null}")]
        Stream AddOrUpdateUserConfig(string version, string token = null);

        /// <summary>
        /// Defines the /hub/{key}/versions endpoint as a GET query to retrieve existing versions
        /// </summary>
        /// <param name="key">Defines the hub key</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/hub/{key}/versions")]
        Stream GetVersions(string key);

        /// <summary>
        /// Defines the /hub/{key} endpoint as a GET query to retrieve the actual config
        /// </summary>
        /// <param name="key">Defines the hub key</param>
        /// <param name="token">Defines the token, if the version config should be validated via a token</param>
        /// <param name="userConfigToken">Defines the token, if resources behind entities should be resolved for the current user configuration</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/hub/{key}/{token=null}/{userConfigToken=null}")]
        Stream GetConfig(string key, string token = null, string userConfigToken = null);

        /// <summary>
        /// Defines the /hub/{key} endpoint as a POST query
        /// </summary>
        /// <param name="key">Defines the hub key</param>
        /// <param name="version">Defines the version name to add</param>
        /// <param name="token">Defines the token, if already existing version config should be overwritten</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/hub/{key}/{version}/{token}")]
        Stream AddOrUpdateHubConfig(string key, string version, string token);

        /// <summary>
        /// Defines the /register endpoint as a GET query to auto create a tenent to play with api functions
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/register/")]
        Stream EnsureTenant();

        /// <summary>
        /// Defines the /proxy endpoint as a GET query (to call external APIs)
        /// </summary>
        /// <param name="url">Defines the url of the external API</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/proxy?url={url}")]
        Stream CallProxy(string url);

        /// <summary>
        /// Defines the /provision endpoint as a POST query (workspace)
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site which should be provisioned</param>
        /// <param name="templateWebUrl">Defines the url of the template site</param>
        /// <param name="templateContainer">Defines the list title of the list containing the templates</param>
        /// <param name="templateName">Defines the name of the src template file</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/provision?targetWebUrl={targetWebUrl}&templateWebUrl={templateWebUrl}&templateContainer={templateContainer}&templateName={templateName}")]
        Stream Provision(string targetWebUrl, string templateWebUrl, string templateContainer, string templateName);

        /// <summary>
        /// Defines the /provision endpoint as a GET query (workspace)
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site of the workspace</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/provision?targetWebUrl={targetWebUrl}")]
        Stream GetProvisioningState(string targetWebUrl);

        /// <summary>
        /// Defines the /workspaces/uicapabilities endpoint as a GET query (workspaces)
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/uicapabilities")]
        Stream GetUICapabilities();

        /// <summary>
        /// Defines the /workspaces/configs/search endpoint as a GET query (workspaces)
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/configs/search?mode={mode}&orderBy={orderBy}&take={take}&skip={skip}&lcid={lcid}&direction={direction}&query={query}")]
        Stream SearchWorkspaceConfigs(string mode, string orderBy, int take, int skip, int lcid, string direction, string query);

        /// <summary>
        /// Defines the /workspaces/configs endpoint as a GET query (workspaces)
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/configs/{typeKey=null}")]
        Stream GetWorkspaceConfigs(string typeKey);

        /// <summary>
        /// Defines the /workspaces/configs endpoint as a POST query (workspaces)
        /// </summary>
        /// <param name="typeKey">Defines the type key of the workspace configuration</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/configs/{typeKey}")]
        Stream AddOrUpdateWorkspaceConfig(string typeKey);

        /// <summary>
        /// Defines the /workspaces/configs endpoint as a DELETE query (workspaces)
        /// </summary>
        /// <param name="typeKey">Defines the type key of the workspace configuration</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "DELETE",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/configs/{typeKey}")]
        Stream DeleteWorkspaceConfig(string typeKey);

        /// <summary>
        /// Defines the /workspaces/roles endpoint as a GET query
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/roles")]
        Stream GetWorkspaceRoles();

        /// <summary>
        /// Defines the /workspaces/configs/{typeKey}/roleassignments endpoint as a POST query (workspaces)
        /// </summary>
        /// <param name="typeKey">Defines the type key of the workspace configuration</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/configs/{typeKey}/roleassignments")]
        Stream AddOrUpdateRoleAssignments(string typeKey);

        /// <summary>
        /// Defines the /workspaces/status endpoint as a GET query (workspaces)
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site of the workspace</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/status?targetWebUrl={targetWebUrl}")]
        Stream GetWorkspaceStatus(string targetWebUrl);

        /// <summary>
        /// Defines the /workspaces endpoint as a GET query
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site of the workspace</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces?targetWebUrl={targetWebUrl}")]
        Stream GetWorkspace(string targetWebUrl);

        /// <summary>
        /// Defines the /workspaces/values endpoint as a GET query
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site of the workspace</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/values?targetWebUrl={targetWebUrl}")]
        Stream GetWorkspaceFieldValues(string targetWebUrl);

        /// <summary>
        /// Defines the /workspaces endpoint as a POST query (workspaces)
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site which should be created/updated</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces?targetWebUrl={targetWebUrl}")]
        Stream CreateOrUpdateWorkspace(string targetWebUrl = null);

        /// <summary>
        /// Defines the /workspaces endpoint as a DELETE query (workspaces)
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site which should be deleted</param>
        /// <param name="lcid">Defines the lcid of the delete request</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "DELETE",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces?targetWebUrl={targetWebUrl}&lcid={lcid}")]
        Stream DeleteWorkspace(string targetWebUrl, int lcid);

        /// <summary>
        /// Defines the /workspaces/request/reject endpoint as a POST query (workspaces)
        /// </summary>
        /// <param name="shortGuid">Defines the request guid (in 64 bit version)</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/request/reject/{shortGuid=null}")]
        Stream RejectWorkspace(string shortGuid);

        /// <summary>
        /// Defines the /workspaces/request/approve endpoint as a POST query (workspaces)
        /// </summary>
        /// <param name="shortGuid">Defines the request guid (in 64 bit version)</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/request/approve/{shortGuid=null}")]
        Stream ApproveWorkspace(string shortGuid);

        /// <summary>
        /// Defines the /workspaces/request endpoint as a POST query (workspaces)
        /// </summary>
        /// <param name="targetWebUrl">Defines the url of the target site of the workspace request</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/request?targetWebUrl={targetWebUrl}")]
        Stream RequestWorkspace(string targetWebUrl);

        /// <summary>
        /// Defines the /workspaces/request/my endpoint as a GET query (workspaces)
        /// </summary>
        /// <param name="lcid">Defines the lcid used in the request</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/request/my?lcid={lcid}")]
        Stream GetMyRequests(int lcid);

        /// <summary>
        /// Defines the /workspaces/request/pending endpoint as a GET query (workspaces)
        /// </summary>
        /// <param name="lcid">Defines the lcid used in the request</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/workspaces/request/pending?lcid={lcid}")]
        Stream GetPendingRequests(int lcid);

        /// <summary>
        /// Defines the /sites/doesExist endpoint as a GET query
        /// </summary>
        /// <param name="siteUrl">Defines the site url</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/sites/doesExist?siteUrl={siteUrl}")]
        Stream DoesSiteExist(string siteUrl);

        /// <summary>
        /// Defines the /metadata/user/roles endpoint as a GET query
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/user/roles")]
        Stream GetMetadataRoles();

        /// <summary>
        /// Defines the /metadata/configs endpoint as a GET query
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/configs")]
        Stream GetMetadataConfigs();

        /// <summary>
        /// Defines the /metadata/configs endpoint as a POST query (metadata)
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/configs")]
        Stream AddMetadataConfig();

        /// <summary>
        /// Defines the /metadata/configs/site endpoint as a GET query
        /// </summary>
        /// <param name="siteUrl">Defines the site url</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/configs/site?siteUrl={siteUrl}")]
        Stream GetMetadataConfigForSite(string siteUrl);

        /// <summary>
        /// Defines the /metadata/configs/{key} endpoint as a PATCH query (metadata)
        /// </summary>
        /// <param name="key">Defines the configuration key</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "PATCH",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/configs/{key}")]
        Stream UpdateMetadataConfig(string key);

        /// <summary>
        /// Defines the /metadata/configs/{key}/url_assignments endpoint as a GET query
        /// </summary>
        /// <param name="key">Defines the configuration key</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/configs/{key}/url_assignments")]
        Stream GetUrlAssignments(string key);

        /// <summary>
        /// Defines the /metadata/configs/{key}/url_assignments endpoint as a PATCH query (metadata)
        /// </summary>
        /// <param name="key">Defines the configuration key</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "PATCH",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/configs/{key}/url_assignments")]
        Stream AddUrlAssignments(string key);

        /// <summary>
        /// Defines the /metadata/public/configs/{key}/url_assignments endpoint as a PATCH query (metadata)
        /// </summary>
        /// <param name="key">Defines the configuration key</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "PATCH",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/public/configs/{key}/url_assignments")]
        Stream PublicAddUrlAssignments(string key);

        /// <summary>
        /// Defines the /metadata/configs/{key}/url_assignments endpoint as a DELETE query (metadata)
        /// </summary>
        /// <param name="key">Defines the configuration key</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "DELETE",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/configs/{key}/url_assignments")]
        Stream DeleteUrlAssignments(string key);

        /// <summary>
        /// Defines the /metadata/sites endpoint as a GET query
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/sites")]
        Stream GetSites();

        /// <summary>
        /// Defines the /metadata/resources endpoint as a GET query
        /// </summary>
        /// <param name="url">Defines the url of the site which contain the resource</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/resources?url={url}")]
        Stream GetResources(string url);

        /// <summary>
        /// Defines the /metadata/resources/webhooks endpoint as a POST query (metadata)
        /// </summary>
        /// <param name="url">Defines the url of the site which contain the resource</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/resources/webhooks?url={url}")]
        Stream UpdateWebHookSubscription(string url);

        /// <summary>
        /// Defines the /metadata/resources/webhooks endpoint as a DELETE query (metadata)
        /// </summary>
        /// <param name="url">Defines the url of the site which contain the resource</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "DELETE",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/resources/webhooks?url={url}")]
        Stream DeleteWebHookSubscription(string url);

        /// <summary>
        /// Defines the /metadata/jobs endpoint as a GET query
        /// </summary>
        /// <param name="siteUrl">Defines the site url</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/jobs?siteUrl={siteUrl}")]
        Stream GetMetadataJobs(string siteUrl);

        /// <summary>
        /// Defines the /metadata/jobs/{id}/result endpoint as a GET query
        /// </summary>
        /// <param name="id">Defines the job id</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/jobs/{id}/result")]
        Stream GetMetadataJobResult(string id);

        /// <summary>
        /// Defines the /metadata/maintenance_jobs endpoint as a GET query
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/maintenance_jobs")]
        Stream GetMetadataMaintenanceJobs();

        /// <summary>
        /// Defines the /metadata/maintenance_jobs/{id}/result endpoint as a GET query
        /// </summary>
        /// <param name="id">Defines the job id</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/maintenance_jobs/{id}/result")]
        Stream GetMetadataMaintenanceJobResult(string id);

        /// <summary>
        /// Defines the /metadata/jobs/run_now endpoint as a POST query (metadata)
        /// </summary>
        /// <param name="isDryRun">Defines whether the job runs as a dry run</param>
        /// <param name="url">Defines the url of the entry point (config url) to run the first job from</param>
        /// <param name="jobMode">Define the job mode (optimized | normal)</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/jobs/run_now?isDryRun={isDryRun}&url={url}&jobMode={jobMode}")]
        Stream RunMetadataJobNow(bool isDryRun, string url, string jobMode);

        /// <summary>
        /// Defines the /metadata/webhooks endpoint as a POST query (metadata)
        /// </summary>
        /// <param name="validationToken">Defines an optional validation token</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/metadata/webhooks?validationtoken={validationToken}")]
        Stream MetadataWebHookCallback(string validationToken = null);

        /// <summary>
        /// Defines the /governance/subscription endpoint as a GET query
        /// </summary>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/subscription")]
        Stream GetGovernanceSubscription();

        /// <summary>
        /// Defines the /governance/publishing endpoint as a POST query (governance publishing)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/publishing?webUrl={webUrl}&listId={listId}")]
        Stream EnablePublishing(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/publishing endpoint as a DELETE query (governance publishing)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "DELETE",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/publishing?webUrl={webUrl}&listId={listId}")]
        Stream DisablePublishing(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/publishing endpoint as a GET query (governance publishing)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/publishing?webUrl={webUrl}&listId={listId}")]
        Stream GetPublishingResource(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/publishing/sync endpoint as a POST query (governance publishing)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/publishing/sync?webUrl={webUrl}&listId={listId}")]
        Stream SyncItems(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/publishing/webhooks endpoint as a POST query (governance publishing)
        /// </summary>
        /// <param name="validationToken">Defines an optional validation token</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/publishing/webhooks?validationtoken={validationToken}")]
        Stream PublishingWebHookCallback(string validationToken = null);

        /// <summary>
        /// Defines the /governance/revisions endpoint as a POST query (governance revisions)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <param name="interval">Defines the revisions download interval (in seconds)</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/revisions?webUrl={webUrl}&listId={listId}&interval={interval}")]
        Stream EnableRevisions(string webUrl, string listId, int interval);

        /// <summary>
        /// Defines the /governance/revisions endpoint as a DELETE query (governance revisions)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "DELETE",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/revisions?webUrl={webUrl}&listId={listId}")]
        Stream DisableRevisions(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/revisions endpoint as a GET query (revisions)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/revisions?webUrl={webUrl}&listId={listId}")]
        Stream GetRevisionsResource(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/revisions/sync endpoint as a POST query (governance revisions)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/revisions/sync?webUrl={webUrl}&listId={listId}")]
        Stream SyncRevisionItems(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/revisions/items endpoint as a PATCH query (governance revisions)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <param name="listId">Defines the Id of the SP List</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "PATCH",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/revisions/items?webUrl={webUrl}&listId={listId}")]
        Stream UpdateRevisionsItem(string webUrl, string listId);

        /// <summary>
        /// Defines the /governance/revisions/notifications endpoint as a GET query (governance revisions)
        /// </summary>
        /// <param name="webUrl">Defines the url of the SP Site/Web</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "GET",
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/revisions/notifications?webUrl={webUrl}")]
        Stream GetNotifications(string webUrl);

        /// <summary>
        /// Defines the /governance/revisions/webhooks endpoint as a POST query (revisions)
        /// </summary>
        /// <param name="validationToken">Defines an optional validation token</param>
        /// <returns>request response</returns>
        [OperationContract]
        [WebInvoke(
            Method = "POST",
            BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json,
            UriTemplate = "/governance/revisions/webhooks?validationtoken={validationToken}")]
        Stream RevisionsWebHookCallback(string validationToken = null);
    }
}
