/*
 * Wraps a SharePoint service application proxy so that callers can invoke remote operations as
 * ordinary string-returning methods. A constructor looks up the default ApiServiceApplicationProxy
 * from a service context once and stores it in a read-only field that every method shares. Each
 * method passes the proxy an operation name together with a lambda. The lambda calls the
 * same-named member on an IApiService channel, forwarding the method's own arguments in their
 * declared order and returning the channel's string. No method checks or transforms arguments or
 * results itself, so validation and error behaviour come entirely from the proxy and the channel.
 */
#region Using

using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Utilities;
using System.Net;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;

#endregion

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client
{
    /// <summary>
    /// Holds no state besides the proxy, so one instance can serve any number of calls against the
    /// service context it was built from. Targeting a different context needs a new instance.
    /// </summary>
    public class ApiServiceClient
    {
        #region Fields

        /// <summary>
        /// Assigned once in the constructor. It is null whenever GetDefaultProxy returns something
        /// that is not an ApiServiceApplicationProxy, including null, because the as cast yields
        /// null instead of throwing. Every method then fails with NullReferenceException the first
        /// time it dereferences the field.
        /// </summary>
        private readonly ApiServiceApplicationProxy proxy;

        #endregion

        #region Ctors

        /// <summary>
        /// Chains to the context overload with SPServiceContext.Current, so it relies on an ambient
        /// SharePoint context. If Current is null, the chained constructor throws
        /// NullReferenceException when it dereferences the context. Code without that context, such
        /// as the Ping cmdlet, passes a context explicitly.
        /// </summary>
        public ApiServiceClient() : this(SPServiceContext.Current)
        { }
        public ApiServiceClient(SPServiceContext serviceContext)
        {
            // The lookup runs once per instance, so its cost is paid at construction rather than
            // on each call, and later calls keep using this same proxy reference.
            this.proxy = serviceContext.GetDefaultProxy(typeof(ApiServiceApplicationProxy)) as ApiServiceApplicationProxy;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Takes no arguments, so it only exercises the round trip through proxy and channel. The
        /// Ping cmdlet uses it to see whether the service answers.
        /// </summary>
        public string Ping()
        {
           return this.proxy.ExecuteOnChannel("Ping", (IApiService channel) =>
            {
                return channel.Ping();
            });
        }

        /// <summary>
        /// The name string handed to ExecuteOnChannel matches the channel member called inside the
        /// lambda in every method here; keep the two in step when adding or renaming an operation.
        /// The token defaults to null and is forwarded as null when omitted. Optional defaults are
        /// compiled into calling code, so changing one means rebuilding the callers.
        /// </summary>
        public string AddOrUpdateUserConfig(string version, string json, string token = null)
        {
           return this.proxy.ExecuteOnChannel("AddOrUpdateUserConfig", (IApiService channel) =>
            {
                return channel.AddOrUpdateUserConfig(version, json, token);
            });
        }
        public string GetVersions(string key)
        {
            return this.proxy.ExecuteOnChannel("GetVersions", (IApiService channel) =>
            {
                return channel.GetVersions(key);
            });
        }
        /// <summary>
        /// Both tokens are optional and forwarded positionally. Because all three parameters are
        /// strings, swapping token and userConfigToken in the lambda would still compile but would
        /// send each value in the other's place.
        /// </summary>
        public string GetConfig(string key, string token = null, string userConfigToken = null)
        {
            return this.proxy.ExecuteOnChannel("GetConfig", (IApiService channel) =>
            {
                return channel.GetConfig(key, token, userConfigToken);
            });
        }

        /// <summary>
        /// The public name differs from the operation it invokes, AddOrUpdateHubConfig, which is
        /// also the name passed to the proxy. Unlike the user-config and get-config methods, token
        /// has no default here, so callers must always supply it.
        /// </summary>
        public string AddOrUpdateConfig(string key, string version, string json, string token)
        {
            return this.proxy.ExecuteOnChannel("AddOrUpdateHubConfig", (IApiService channel) =>
            {
                return channel.AddOrUpdateHubConfig(key, version, json, token);
            });
        }
        public string EnsureTenant()
        {
            return this.proxy.ExecuteOnChannel("EnsureTenant", (IApiService channel) =>
            {
                return channel.EnsureTenant();
            });
        }

        /// <summary>
        /// All four strings are forwarded in the order received. The channel takes them
        /// positionally, so the lambda's order must match IApiService.Provision exactly, or values
        /// land in the wrong parameters without any compile error.
        /// </summary>
        public string Provision(string targetWebUrl, string templateWebUrl, string templateContainer, string templateName)
        {
            return this.proxy.ExecuteOnChannel("Provision", (IApiService channel) =>
            {
                return channel.Provision(targetWebUrl, templateWebUrl, templateContainer, templateName);
            });
        }

        public string GetProvisioningState(string workspaceUrl)
        {
            return this.proxy.ExecuteOnChannel("GetProvisioningState", (IApiService channel) =>
            {
                return channel.GetProvisioningState(workspaceUrl);
            });
        }
        /// <summary>
        /// Like Ping and EnsureTenant, this takes no arguments, so the whole result depends on the
        /// service side and on whatever context the proxy carries.
        /// </summary>
        public string GetGovernanceSubscription()
        {
            return this.proxy.ExecuteOnChannel("GetGovernanceSubscription", (IApiService channel) =>
            {
                return channel.GetGovernanceSubscription();
            });
        }
        public string GetWorkspaceRoles()
        {
            return this.proxy.ExecuteOnChannel("GetWorkspaceRoles", (IApiService channel) =>
            {
                return channel.GetWorkspaceRoles();
            });
        }
        /// <summary>
        /// The header collection is handed to the channel as received; this class neither reads nor
        /// copies it.
        /// </summary>
        public string GetWorkspaceStatus(string targetWebUrl, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("GetWorkspaceStatus", (IApiService channel) =>
            {
                return channel.GetWorkspaceStatus(targetWebUrl, headers);
            });
        }
        
        /// <summary>
        /// GetWorkspace and GetWorkspaceFieldValues share the same single-string signature, so a
        /// copied method must have both its name string and its channel member changed.
        /// </summary>
        public string GetWorkspace(string targetWebUrl)
        {
            return this.proxy.ExecuteOnChannel("GetWorkspace", (IApiService channel) =>
            {
                return channel.GetWorkspace(targetWebUrl);
            });
        }
        public string GetWorkspaceFieldValues(string targetWebUrl)
        {
            return this.proxy.ExecuteOnChannel("GetWorkspaceFieldValues", (IApiService channel) =>
            {
                return channel.GetWorkspaceFieldValues(targetWebUrl);
            });
        }
        /// <summary>
        /// The public name differs from the invoked operation, CreateOrUpdateWorkspace, which is
        /// the name passed to the proxy. Search by the channel name when tracing these calls.
        /// </summary>
        public string CreateWorkspace(string targetWebUrl, string payload, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("CreateOrUpdateWorkspace", (IApiService channel) =>
            {
                return channel.CreateOrUpdateWorkspace(targetWebUrl, payload, headers);
            });
        }
        /// <summary>
        /// The lcid is an int forwarded unchanged, with no range check here. Zero or negative
        /// values reach the channel as given.
        /// </summary>
        public string DeleteWorkspace(string targetWebUrl, int lcid, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("DeleteWorkspace", (IApiService channel) =>
            {
                return channel.DeleteWorkspace(targetWebUrl, lcid, headers);
            });
        }
        /// <summary>
        /// Approve and Reject have identical signatures and differ only in the operation string and
        /// channel member. Copying one into the other means changing both.
        /// </summary>
        public string ApproveWorkspace(string shortGuid, string payload, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("ApproveWorkspace", (IApiService channel) =>
            {
                return channel.ApproveWorkspace(shortGuid, payload, headers);
            });
        }
        public string RejectWorkspace(string shortGuid, string payload, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("RejectWorkspace", (IApiService channel) =>
            {
                return channel.RejectWorkspace(shortGuid, payload, headers);
            });
        }
        public string RequestWorkspace(string targetWebUrl, string payload, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("RequestWorkspace", (IApiService channel) =>
            {
                return channel.RequestWorkspace(targetWebUrl, payload, headers);
            });
        }
        /// <summary>
        /// GetMyRequests and GetPendingRequests take only a locale identifier, which is passed
        /// through untouched.
        /// </summary>
        public string GetMyRequests(int lcid)
        {
            return this.proxy.ExecuteOnChannel("GetMyRequests", (IApiService channel) =>
            {
                return channel.GetMyRequests(lcid);
            });
        }
        public string GetPendingRequests(int lcid)
        {
            return this.proxy.ExecuteOnChannel("GetPendingRequests", (IApiService channel) =>
            {
                return channel.GetPendingRequests(lcid);
            });
        }
        
        /// <summary>
        /// The typeKey operations (add or update, delete, role assignments, get) all forward the
        /// key exactly as given. A null or empty key is not rejected here and reaches the channel
        /// unchanged.
        /// </summary>
        public string AddOrUpdateWorkspaceConfig(string typeKey, string json)
        {
            return this.proxy.ExecuteOnChannel("AddOrUpdateWorkspaceConfig", (IApiService channel) =>
            {
                return channel.AddOrUpdateWorkspaceConfig(typeKey, json);
            });
        }
        public string DeleteWorkspaceConfig(string typeKey)
        {
            return this.proxy.ExecuteOnChannel("DeleteWorkspaceConfig", (IApiService channel) =>
            {
                return channel.DeleteWorkspaceConfig(typeKey);
            });
        }
        public string AddOrUpdateRoleAssignments(string typeKey, string json)
        {
            return this.proxy.ExecuteOnChannel("AddOrUpdateRoleAssignments", (IApiService channel) =>
            {
                return channel.AddOrUpdateRoleAssignments(typeKey, json);
            });
        }
        public string GetWorkspaceConfig(string typeKey)
        {
            return this.proxy.ExecuteOnChannel("GetWorkspaceConfig", (IApiService channel) =>
            {
                return channel.GetWorkspaceConfig(typeKey);
            });
        }

        /// <summary>
        /// The parameters take, skip and lcid are three consecutive ints. Any reordering among them
        /// in the lambda compiles silently and changes the request, so keep the lambda's argument
        /// order identical to the parameter list.
        /// </summary>
        public string SearchWorkspaceConfigs(string mode, string orderBy, int take, int skip, int lcid, string direction, string query)
        {
            return this.proxy.ExecuteOnChannel("SearchWorkspaceConfigs", (IApiService channel) =>
            {
                return channel.SearchWorkspaceConfigs(mode, orderBy, take, skip, lcid, direction, query);
            });
        }

        public string GetUICapabilities()
        {
            return this.proxy.ExecuteOnChannel("GetUICapabilities", (IApiService channel) =>
            {
                return channel.GetUICapabilities();
            });
        }

        /// <summary>
        /// The answer comes back as the channel's string, not a bool, so callers must interpret the
        /// text themselves.
        /// </summary>
        public string DoesSiteExist(string siteUrl)
        {
            return this.proxy.ExecuteOnChannel("DoesSiteExist", (IApiService channel) =>
            {
                return channel.DoesSiteExist(siteUrl);
            });
        }
        /// <summary>
        /// The metadata config methods split into a parameterless list call, a per-site lookup, an
        /// add that takes only JSON, and an update that takes a key before the JSON.
        /// </summary>
        public string GetMetadataConfigs()
        {
            return this.proxy.ExecuteOnChannel("GetMetadataConfigs", (IApiService channel) =>
            {
                return channel.GetMetadataConfigs();
            });
        }
        public string GetMetadataConfigForSite(string siteUrl)
        {
            return this.proxy.ExecuteOnChannel("GetMetadataConfigForSite", (IApiService channel) =>
            {
                return channel.GetMetadataConfigForSite(siteUrl);
            });
        }
        public string AddMetadataConfig(string json)
        {
            return this.proxy.ExecuteOnChannel("AddMetadataConfig", (IApiService channel) =>
            {
                return channel.AddMetadataConfig(json);
            });
        }
        public string GetMetadataRoles()
        {
            return this.proxy.ExecuteOnChannel("GetMetadataRoles", (IApiService channel) =>
            {
                return channel.GetMetadataRoles();
            });
        }
        public string UpdateMetadataConfig(string key, string json)
        {
            return this.proxy.ExecuteOnChannel("UpdateMetadataConfig", (IApiService channel) =>
            {
                return channel.UpdateMetadataConfig(key, json);
            });
        }

        /// <summary>
        /// All three URL-assignment methods take a key and a header collection. Add and delete also
        /// carry JSON, forwarded between the key and the headers.
        /// </summary>
        public string GetUrlAssignments(string key, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("GetUrlAssignments", (IApiService channel) =>
            {
                return channel.GetUrlAssignments(key, headers);
            });
        }
        public string AddUrlAssignment(string key, string json, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("AddUrlAssignment", (IApiService channel) =>
            {
                return channel.AddUrlAssignment(key, json, headers);
            });
        }
        public string DeleteUrlAssignment(string key, string json, WebHeaderCollection headers)
        {
            return this.proxy.ExecuteOnChannel("DeleteUrlAssignment", (IApiService channel) =>
            {
                return channel.DeleteUrlAssignment(key, json, headers);
            });
        }
        /// <summary>
        /// Takes no arguments and returns whatever string the channel produces for the site list.
        /// </summary>
        public string GetSites()
        {
            return this.proxy.ExecuteOnChannel("GetSites", (IApiService channel) =>
            {
                return channel.GetSites();
            });
        }

        public string GetResources(string url)
        {
            return this.proxy.ExecuteOnChannel("GetResources", (IApiService channel) =>
            {
                return channel.GetResources(url);
            });
        }
        /// <summary>
        /// The update and delete web hook subscription methods take only a URL, passed through
        /// unchanged.
        /// </summary>
        public string UpdateWebHookSubscription(string url)
        {
            return this.proxy.ExecuteOnChannel("UpdateWebHookSubscription", (IApiService channel) =>
            {
                return channel.UpdateWebHookSubscription(url);
            });
        }
        public string DeleteWebHookSubscription(string url)
        {
            return this.proxy.ExecuteOnChannel("DeleteWebHookSubscription", (IApiService channel) =>
            {
                return channel.DeleteWebHookSubscription(url);
            });
        }

        /// <summary>
        /// Job lookups are keyed by a site URL for the list and by a string id for a single result.
        /// The maintenance-job pair below follows the same split.
        /// </summary>
        public string GetMetadataJobs(string siteUrl)
        {
            return this.proxy.ExecuteOnChannel("GetMetadataJobs", (IApiService channel) =>
            {
                return channel.GetMetadataJobs(siteUrl);
            });
        }

        public string GetMetadataJobResult(string id)
        {
            return this.proxy.ExecuteOnChannel("GetMetadataJobResult", (IApiService channel) =>
            {
                return channel.GetMetadataJobResult(id);
            });
        }

        /// <summary>
        /// The isDryRun flag is the only bool parameter in this class. It is forwarded first, ahead
        /// of url and jobMode, matching the channel signature.
        /// </summary>
        public string RunMetadataJobNow(bool isDryRun, string url, string jobMode)
        {
            return this.proxy.ExecuteOnChannel("RunMetadataJobNow", (IApiService channel) =>
            {
                return channel.RunMetadataJobNow(isDryRun, url, jobMode);
            });
        }

        /// <summary>
        /// Each of the three web hook callback methods (metadata, publishing, revisions) forwards a
        /// validation token and then a body. This class does not inspect either value.
        /// </summary>
        public string MetadataWebHookCallback(string validationToken, string json)
        {
            return this.proxy.ExecuteOnChannel("MetadataWebHookCallback", (IApiService channel) =>
            {
                return channel.MetadataWebHookCallback(validationToken, json);
            });
        }

        public string GetMetadataMaintenanceJobs()
        {
            return this.proxy.ExecuteOnChannel("GetMetadataMaintenanceJobs", (IApiService channel) =>
            {
                return channel.GetMetadataMaintenanceJobs();
            });
        }

        public string GetMetadataMaintenanceJobResult(string id)
        {
            return this.proxy.ExecuteOnChannel("GetMetadataMaintenanceJobResult", (IApiService channel) =>
            {
                return channel.GetMetadataMaintenanceJobResult(id);
            });
        }

        /// <summary>
        /// The publishing and revisions operations all take a web URL and a list id as strings, in
        /// that order. Swapping them compiles but sends each value in the other's place.
        /// </summary>
        public string EnablePublishing(string webUrl, string listId)
        {
            return this.proxy.ExecuteOnChannel("EnablePublishing", (IApiService channel) =>
            {
                return channel.EnablePublishing(webUrl, listId);
            });
        }

        public string DisablePublishing(string webUrl, string listId)
        {
            return this.proxy.ExecuteOnChannel("DisablePublishing", (IApiService channel) =>
            {
                return channel.DisablePublishing(webUrl, listId);
            });
        }

        public string GetPublishingResource(string webUrl, string listId)
        {
            return this.proxy.ExecuteOnChannel("GetPublishingResource", (IApiService channel) =>
            {
                return channel.GetPublishingResource(webUrl, listId);
            });
        }

        /// <summary>
        /// The public name SyncItems invokes SyncPublishingItems, while the revisions counterpart
        /// keeps the full name SyncRevisionsItems.
        /// </summary>
        public string SyncItems(string webUrl, string listId)
        {
            return this.proxy.ExecuteOnChannel("SyncPublishingItems", (IApiService channel) =>
            {
                return channel.SyncPublishingItems(webUrl, listId);
            });
        }

        public string PublishingWebHookCallback(string validationToken, string requestBody)
        {
            return this.proxy.ExecuteOnChannel("PublishingWebHookCallback", (IApiService channel) =>
            {
                return channel.PublishingWebHookCallback(validationToken, requestBody);
            });
        }

        /// <summary>
        /// The interval is an int forwarded unchanged. EnableRevisions is the only revisions
        /// operation that takes it.
        /// </summary>
        public string EnableRevisions(string webUrl, string listId, int interval)
        {
            return this.proxy.ExecuteOnChannel("EnableRevisions", (IApiService channel) =>
            {
                return channel.EnableRevisions(webUrl, listId, interval);
            });
        }

        public string DisableRevisions(string webUrl, string listId)
        {
            return this.proxy.ExecuteOnChannel("DisableRevisions", (IApiService channel) =>
            {
                return channel.DisableRevisions(webUrl, listId);
            });
        }

        public string GetRevisionsResource(string webUrl, string listId)
        {
            return this.proxy.ExecuteOnChannel("GetRevisionsResource", (IApiService channel) =>
            {
                return channel.GetRevisionsResource(webUrl, listId);
            });
        }

        public string SyncRevisionsItems(string webUrl, string listId)
        {
            return this.proxy.ExecuteOnChannel("SyncRevisionsItems", (IApiService channel) =>
            {
                return channel.SyncRevisionsItems(webUrl, listId);
            });
        }

        /// <summary>
        /// Takes only a web URL, unlike the neighbouring revisions calls, which also need a list
        /// id.
        /// </summary>
        public string GetNotifications(string webUrl)
        {
            return this.proxy.ExecuteOnChannel("GetNotifications", (IApiService channel) =>
            {
                return channel.GetNotifications(webUrl);
            });
        }

        /// <summary>
        /// The requestBody is forwarded third, after webUrl and listId, matching the channel
        /// signature.
        /// </summary>
        public string UpdateRevisionsItem(string webUrl, string listId, string requestBody)
        {
            return this.proxy.ExecuteOnChannel("UpdateRevisionsItem", (IApiService channel) =>
            {
                return channel.UpdateRevisionsItem(webUrl, listId, requestBody);
            });
        }

        public string RevisionsWebHookCallback(string validationToken, string requestBody)
        {
            return this.proxy.ExecuteOnChannel("RevisionsWebHookCallback", (IApiService channel) =>
            {
                return channel.RevisionsWebHookCallback(validationToken, requestBody);
            });
        }

        #endregion
    }
}
