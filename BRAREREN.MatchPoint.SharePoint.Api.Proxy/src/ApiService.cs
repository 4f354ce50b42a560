namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy
{
    using BRAREREN.MatchPoint.Common.Exceptions;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
    using Microsoft.SharePoint.Administration;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.ServiceModel;
    using System.ServiceModel.Activation;
    using System.ServiceModel.Description;
    using System.ServiceModel.Web;
    using System.Text;

    /// <summary>
    /// Service methods
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class ApiService : IApiService
    {
        /// <summary>
        /// Test if the service is running
        /// </summary>
        /// <returns>Status</returns>
        public Stream Ping()
        {
            return ProcessRequest(client => client.Ping());
        }

        /// <summary>
        /// Gets the configuration versions
        /// </summary>
        /// <param name="key">The configuration key</param>
        /// <returns>The configuration versions</returns>
        public Stream GetVersions(string key)
        {
            return ProcessRequest(client => client.GetVersions(key));
        }

        /// <summary>
        /// Gets the configuration
        /// </summary>
        /// <param name="key">The configuration key</param>
        /// <param name="token">The android id token (optional)</param>
        /// <param name="userConfigToken">The UserConfiguration token (optional)</param>
        /// <returns>The configuration</returns>
        public Stream GetConfig(string key, string token = null, string userConfigToken = null)
        {
            return ProcessRequest(client => client.GetConfig(key, token, userConfigToken));
        }

        /// <summary>
        /// Stores a user configuration
        /// </summary>
        /// <param name="version">The configuration version</param>
        /// <param name="token">The android id token (optional)</param>
        /// <returns>The result of the user config storage</returns>
        public Stream AddOrUpdateUserConfig(string version, string token = null)
        {
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.AddOrUpdateUserConfig(version, content, token);
            });
        }

        /// <summary>
        /// Stores a hub configuration
        /// </summary>
        /// <param name="key">The configuration key</param>
        /// <param name="version">The hub version for conflict control</param>
        /// <param name="token">The android id token</param>
        /// <returns>The result of the user config storage</returns>
        public Stream AddOrUpdateHubConfig(string key, string version, string token)
        {
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.AddOrUpdateConfig(key, version, content, token);
            });
        }

        /// <summary>
        /// Ensures the tenant
        /// </summary>
        /// <returns>The ensure tenant results</returns>
        public Stream EnsureTenant()
        {
            return ProcessRequest(client => client.EnsureTenant());
        }

        /// <summary>
        /// Proxies a call to a given URL to cover missing CORS support (SharePoint API)
        /// </summary>
        /// <param name="url">The URL to proxy</param>
        /// <returns>The respone from the URL</returns>
        public Stream CallProxy(string url)
        {
            var request = WebOperationContext.Current.IncomingRequest;
            var response = WebOperationContext.Current.OutgoingResponse;

            // Only the farm's own web applications are proxied
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || SPWebApplication.Lookup(target) == null)
            {
                response.StatusCode = HttpStatusCode.Forbidden;
                return new MemoryStream(Encoding.UTF8.GetBytes($"The URL '{url}' is not in a web application of this farm."));
            }

            // Override the content type for the client; browsers download the content instead of showing it as a page
            response.ContentType = request.Accept;
            response.Headers["Content-Disposition"] = "attachment";
            response.Headers["X-Content-Type-Options"] = "nosniff";

            // Proxy the URL
            using (var client = new HttpClient())
            {
                var responseMessage = client.GetAsync(url).Result;
                var responseText = responseMessage.Content.ReadAsStringAsync().Result;

                // Copy the status code
                response.StatusCode = responseMessage.StatusCode;

                // Copy content
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write(responseText);
                writer.Flush();
                stream.Position = 0;

                return stream;
            }
        }

        /// <summary>
        /// Stores a workspace configuration with type key
        /// </summary>
        /// <param name="typeKey">The type key</param>
        /// <returns>Result of storage</returns>
        public Stream AddOrUpdateWorkspaceConfig(string typeKey)
        {
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.AddOrUpdateWorkspaceConfig(typeKey, content);
            });
        }

        /// <summary>
        /// Deletes a site configuration from default configuration list
        /// </summary>
        /// <param name="typeKey">The unique type key of the site configuration</param>
        /// <returns>The configuration remove results</returns>
        public Stream DeleteWorkspaceConfig(string typeKey)
        {
            return ProcessRequest(client =>
            {
                return client.DeleteWorkspaceConfig(typeKey);
            });
        }

        /// <summary>
        /// Gets the roles which could be assigned to users on workspaces
        /// </summary>
        /// <returns>The roles which could be assigned</returns>
        public Stream GetWorkspaceRoles()
        {
            return ProcessRequest(client =>
            {
                return client.GetWorkspaceRoles();
            });
        }

        /// <summary>
        /// Adds or updates role assignments
        /// </summary>
        /// <param name="typeKey">The type key</param>
        /// <returns>The result of the role assignments add or update</returns>
        public Stream AddOrUpdateRoleAssignments(string typeKey)
        {
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.AddOrUpdateRoleAssignments(typeKey, content);
            });
        }

        /// <summary>
        /// Gets the workspace status
        /// </summary>
        /// <param name="targetWebUrl">The site URL</param>
        /// <returns>The workspace sattus</returns>
        public Stream GetWorkspaceStatus(string targetWebUrl)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;
            return ProcessRequest(client =>
            {
                return client.GetWorkspaceStatus(targetWebUrl, headers);
            });
        }

        /// <summary>
        /// Gets the MATCHPOINT governance subscription
        /// </summary>
        /// <returns>The governance subscription information</returns>
        public Stream GetGovernanceSubscription()
        {
            return ProcessRequest(client =>
            {
                return client.GetGovernanceSubscription();
            });
        }

        /// <summary>
        /// Enables publishing for a list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The enable publishing results</returns>
        public Stream EnablePublishing(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                return client.EnablePublishing(webUrl, listId);
            });
        }

        /// <summary>
        /// Disables publishing for a list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The disable publishing results</returns>
        public Stream DisablePublishing(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                return client.DisablePublishing(webUrl, listId);
            });
        }

        /// <summary>
        /// Gets a publishing resource configured for a list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The publishing resource</returns>
        public Stream GetPublishingResource(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                return client.GetPublishingResource(webUrl, listId);
            });
        }

        /// <summary>
        /// Manually syncs all items from a publishing list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The sync publishing results</returns>
        public Stream SyncItems(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                return client.SyncItems(webUrl, listId);
            });
        }

        /// <summary>
        /// Publishes change to MATCHPOINT AE stream based on a SharePoint Webhook callback for a subscribed list
        /// </summary>
        /// <param name="validationToken">The validation token (optional) for validating the callback</param>
        /// <returns>The callback results</returns>
        public Stream PublishingWebHookCallback(string validationToken = null)
        {
            return ProcessRequest(client =>
            {
                //// Note: For some reason we can not read body content if the validation token in the URL, (WCF issue ?)
                var content = string.IsNullOrEmpty(validationToken) ? ReadBodyAsString() : default(string);
                return client.PublishingWebHookCallback(validationToken, content);
            });
        }

        /// <summary>
        /// Enables revision supported for a list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <param name="interval">The interval (min) to gather revisions at</param>
        /// <returns>The enable revisions results</returns>
        public Stream EnableRevisions(string webUrl, string listId, int interval)
        {
            return ProcessRequest(client =>
            {
                return client.EnableRevisions(webUrl, listId, interval);
            });
        }

        /// <summary>
        /// Disables revision supported for a list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The disable revisions results</returns>
        public Stream DisableRevisions(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                return client.DisableRevisions(webUrl, listId);
            });
        }

        /// <summary>
        /// Gets a revision resource configured for a list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The revisions resource</returns>
        public Stream GetRevisionsResource(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                return client.GetRevisionsResource(webUrl, listId);
            });
        }

        /// <summary>
        /// Manually syncs all items from a revisions list
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The sync revisions results</returns>
        public Stream SyncRevisionItems(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                return client.SyncRevisionsItems(webUrl, listId);
            });
        }

        /// <summary>
        /// Updates a single revision item
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <param name="listId">The list ID</param>
        /// <returns>The update revisions item results</returns>
        public Stream UpdateRevisionsItem(string webUrl, string listId)
        {
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.UpdateRevisionsItem(webUrl, listId, content);
            });
        }

        /// <summary>
        /// Gets all notifications for the site
        /// </summary>
        /// <param name="webUrl">The web URL</param>
        /// <returns>The notifications from list items</returns>
        public Stream GetNotifications(string webUrl)
        {
            return ProcessRequest(client =>
            {
                return client.GetNotifications(webUrl);
            });
        }

        /// <summary>
        /// Gathers all change to notification history based on a SharePoint Webhook callback for a subscribed list
        /// </summary>
        /// <param name="validationToken">The validation token (optional) for validating the callback</param>
        /// <returns>The callback results</returns>
        public Stream RevisionsWebHookCallback(string validationToken = null)
        {
            return ProcessRequest(client =>
            {
                //// Note: For some reason we can not read body content if the validation token in the URL, (WCF issue ?)
                var content = string.IsNullOrEmpty(validationToken) ? ReadBodyAsString() : default(string);
                return client.RevisionsWebHookCallback(validationToken, content);
            });
        }

        /// <summary>
        /// Gets the matchpoint capabilities
        /// </summary>
        /// <returns>The UI capabilities</returns>
        public Stream GetUICapabilities()
        {
            return ProcessRequest(client =>
            {
                return client.GetUICapabilities();
            });
        }

        /// <summary>
        /// Gets the workspace
        /// </summary>
        /// <param name="targetWebUrl">The site URL</param>
        /// <returns>The workspace</returns>
        public Stream GetWorkspace(string targetWebUrl)
        {
            return ProcessRequest(client =>
            {
                return client.GetWorkspace(targetWebUrl);
            });
        }

        /// <summary>
        /// Gets the workspace field values
        /// </summary>
        /// <param name="targetWebUrl">The site URL</param>
        /// <returns>The workspace field values</returns>
        public Stream GetWorkspaceFieldValues(string targetWebUrl)
        {
            return ProcessRequest(client =>
            {
                return client.GetWorkspaceFieldValues(targetWebUrl);
            });
        }

        /// <summary>
        /// Creates a workspace
        /// </summary>
        /// <param name="targetWebUrl">The target web URL</param>
        /// <returns>The creation results</returns>
        public Stream CreateOrUpdateWorkspace(string targetWebUrl)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;
            return ProcessRequest(client =>
            {
                return client.CreateWorkspace(targetWebUrl, ReadBodyAsString(), headers);
            });
        }

        /// <summary>
        /// Deletes a workspace
        /// </summary>
        /// <param name="targetWebUrl">The URL of the site</param>
        /// <param name="lcid">The language to delete the site</param>
        /// <returns>The delete results</returns>
        public Stream DeleteWorkspace(string targetWebUrl, int lcid)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;
            return ProcessRequest(client =>
            {
                return client.DeleteWorkspace(targetWebUrl, lcid, headers);
            });
        }

        /// <summary>
        /// Rejects a workspace
        /// </summary>
        /// <param name="shortGuid">The short guid of the request</param>
        /// <returns>The reject results <a cref="ApproveRejectResult" /></returns>
        public Stream RejectWorkspace(string shortGuid)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;
            return ProcessRequest(client =>
            {
                return client.RejectWorkspace(shortGuid, ReadBodyAsString(), headers);
            });
        }

        /// <summary>
        /// Approves a workspace provision request
        /// </summary>
        /// <param name="shortGuid">The short guid of the request</param>
        /// <returns>The approve results <a cref="ApproveRejectResult" /></returns>
        public Stream ApproveWorkspace(string shortGuid)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;

            return ProcessRequest(client =>
            {
                return client.ApproveWorkspace(shortGuid, ReadBodyAsString(), headers);
            });
        }

        /// <summary>
        /// Requests a new workspace
        /// </summary>
        /// <param name="targetWebUrl">The target web URL</param>
        /// <returns>The request results <a cref="RequestWorkspaceResult" /></returns>
        public Stream RequestWorkspace(string targetWebUrl)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;

            return ProcessRequest(client =>
            {
                return client.RequestWorkspace(targetWebUrl, ReadBodyAsString(), headers);
            });
        }

        /// <summary>
        /// Gets the user current requests (pending Provisioning requests)
        /// </summary>
        /// <param name="lcid">The language ot get the requests for</param>
        /// <returns>The response <a cref="GetMyRequestsResult" />> </returns>
        public Stream GetMyRequests(int lcid)
        {
            return ProcessRequest(client =>
            {
                return client.GetMyRequests(lcid);
            });
        }

        /// <summary>
        /// Gets the current requests pending Approval
        /// </summary>
        /// <param name="lcid">The language ot get the requests for</param>
        /// <returns>The response <a cref="GetPendingRequestsResult" /></returns>
        public Stream GetPendingRequests(int lcid)
        {
            return ProcessRequest(client =>
            {
                return client.GetPendingRequests(lcid);
            });
        }

        /// <summary>
        /// Gets a workspace configuration with type key
        /// </summary>
        /// <param name="typeKey">The type key</param>
        /// <returns>The workspace configuration</returns>
        public Stream GetWorkspaceConfigs(string typeKey)
        {
            return ProcessRequest(client =>
            {
                return client.GetWorkspaceConfig(typeKey);
            });
        }

        /// <summary>
        /// Searches the <see cref="WorkspaceConfig"/> by search parameters
        /// </summary>
        /// <param name="mode">The select mode</param>
        /// <param name="orderBy">Sort order property name</param>
        /// <param name="take">The number of items to take</param>
        /// <param name="skip">The number of items to skip</param>
        /// <param name="lcid">The language to get the configurations for</param>
        /// <param name="direction">The sort direction</param>
        /// <param name="query">The free search query</param>
        /// <returns>The search results</returns>
        public Stream SearchWorkspaceConfigs(string mode, string orderBy, int take, int skip, int lcid, string direction, string query)
        {
            return ProcessRequest(client =>
            {
                return client.SearchWorkspaceConfigs(mode, orderBy, take, skip, lcid, direction, query);
            });
        }

        /// <summary>
        /// Provisions a site based on parameters  (Experience Site Only)
        /// </summary>
        /// <param name="targetWebUrl">The target web URL</param>
        /// <param name="templateWebUrl">The template web url</param>
        /// <param name="templateContainer">The container for the template</param>
        /// <param name="templateName">The template name for the provisioning template</param>
        /// <returns>The provision result</returns>
        public Stream Provision(string targetWebUrl, string templateWebUrl, string templateContainer, string templateName)
        {
            return ProcessRequest(client =>
            {
                return client.Provision(targetWebUrl, templateWebUrl, templateContainer, templateName);
            });
        }

        /// <summary>
        /// Gets the provisioning state  (Experience Site Only)
        /// </summary>
        /// <param name="targetWebUrl">The target web</param>
        /// <returns>The provisioning result</returns>
        public Stream GetProvisioningState(string targetWebUrl)
        {
            return ProcessRequest(client =>
            {
                return client.GetProvisioningState(targetWebUrl);
            });
        }

        /// <summary>
        /// Validates is a provided siteUrl already exists
        /// </summary>
        /// <param name="siteUrl">The URL of the site to validate</param>
        /// <returns>The validation result</returns>
        public Stream DoesSiteExist(string siteUrl)
        {
            return ProcessRequest(client =>
            {
                return client.DoesSiteExist(siteUrl);
            });
        }

        /// <summary>
        /// Gets the query configurations
        /// </summary>
        /// <returns>The query configurations</returns>
        public Stream GetMetadataConfigs()
        {
            return ProcessRequest(client =>
            {
                return client.GetMetadataConfigs();
            });
        }

        /// <summary>
        /// Gets the roles which could be assigned to metadata configurations
        /// </summary>
        /// <returns>The roles which could be assigned</returns>
        public Stream GetMetadataRoles()
        {
            return ProcessRequest(client =>
            {
                return client.GetMetadataRoles();
            });
        }

        /// <summary>
        /// Gets the query configurations fro a given site URL
        /// </summary>
        /// <param name="siteUrl">The site URL</param>
        public Stream GetMetadataConfigForSite(string siteUrl)
        {
            return ProcessRequest(client =>
            {
                return client.GetMetadataConfigForSite(siteUrl);
            });
        }

        /// <summary>
        /// Adds a new query configuration
        /// </summary>
        /// <returns>The storage result</returns>
        public Stream AddMetadataConfig()
        {
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.AddMetadataConfig(content);
            });
        }

        /// <summary>
        /// Updates a query configuration
        /// </summary>
        /// <param name="key">The key of the query configuration</param>
        /// <returns>The storage results</returns>
        public Stream UpdateMetadataConfig(string key)
        {
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.UpdateMetadataConfig(key, content);
            });
        }

        /// <summary>
        /// Gets the url assignments for one or more URLs
        /// </summary>
        /// <param name="key">The metadata query config key</param>
        /// <returns>The url assignment results</returns>
        public Stream GetUrlAssignments(string key)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;

            return ProcessRequest(client =>
            {
                return client.GetUrlAssignments(key, headers);
            });
        }

        /// <summary>
        /// Adds new assignments
        /// </summary>
        /// <param name="key">The key to assign taxonomy to</param>
        /// <returns>The assignment results</returns>
        public Stream AddUrlAssignments(string key)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;

            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.AddUrlAssignment(key, content, headers);
            });
        }

        /// <summary>
        /// Adds new assignments
        /// </summary>
        /// <param name="key">The key to assign taxonomy to</param>
        /// <returns>The assignment results</returns>
        public Stream PublicAddUrlAssignments(string key)
        {
            return this.AddUrlAssignments(key);
        }

        /// <summary>
        /// Deletes URL assignments
        /// </summary>
        /// <param name="key">The key to assign taxonomy to</param>
        /// <returns>The assignment results</returns>
        public Stream DeleteUrlAssignments(string key)
        {
            // Get headers
            var headers = WebOperationContext.Current.IncomingRequest.Headers;
            return ProcessRequest(client =>
            {
                var content = ReadBodyAsString();
                return client.DeleteUrlAssignment(key, content, headers);
            });
        }

        /// <summary>
        /// Gets sites with a have the apps installed
        /// </summary>
        /// <returns>All sites with apps installed</returns>
        public Stream GetSites()
        {
            return ProcessRequest(client =>
            {
                return client.GetSites();
            });
        }

        /// <summary>
        /// Returns a list of resources (Notification Sources, Publishing Types, Metadata Jobs)
        /// </summary>
        /// <param name="url">The web url</param>
        /// <returns>A list of configured resources</returns>
        public Stream GetResources(string url)
        {
            return ProcessRequest(client =>
            {
                return client.GetResources(url);
            });
        }

        /// <summary>
        /// Updates an custom action subscription on a site collection
        /// </summary>
        /// <param name="url">The site url (one of the site collection) needed for context</param>
        /// <returns>The update result</returns>
        public Stream UpdateWebHookSubscription(string url)
        {
            return ProcessRequest(client =>
            {
                return client.UpdateWebHookSubscription(url);
            });
        }

        /// <summary>
        /// Deletes an custom action subscription on a site collection
        /// </summary>
        /// <param name="url">The site url (one of the site collection) needed for context</param>
        /// <returns>The update result</returns>
        public Stream DeleteWebHookSubscription(string url)
        {
            return ProcessRequest(client =>
            {
                return client.DeleteWebHookSubscription(url);
            });
        }

        /// <summary>
        /// Returns a list of metadata jobs for a given site URL
        /// </summary>
        /// <param name="siteUrl">The site URL to check the jobs for</param>
        /// <returns>The metadata jobs for the site collection</returns>
        public Stream GetMetadataJobs(string siteUrl)
        {
            return ProcessRequest(client =>
            {
                return client.GetMetadataJobs(siteUrl);
            });
        }

        /// <summary>
        /// Returns the job result for a given job key
        /// </summary>
        /// <param name="id">The metadata job key</param>
        /// <returns>The job result</returns>
        public Stream GetMetadataJobResult(string id)
        {
            return ProcessRequest(client =>
            {
                return client.GetMetadataJobResult(id);
            });
        }

        /// <summary>
        /// Returns a list of metadata maintenance jobs
        /// </summary>
        /// <returns>The metadata maintenance jobs</returns>
        public Stream GetMetadataMaintenanceJobs()
        {
            return ProcessRequest(client =>
            {
                return client.GetMetadataMaintenanceJobs();
            });
        }

        /// <summary>
        /// Returns the maintenance job result for a given job key
        /// </summary>
        /// <param name="id">The metadata maintenance job key</param>
        /// <returns>The metadata maintenance job result</returns>
        public Stream GetMetadataMaintenanceJobResult(string id)
        {
            return ProcessRequest(client =>
            {
                return client.GetMetadataMaintenanceJobResult(id);
            });
        }

        /// <summary>
        /// Runs a metadata job (poc mode)
        /// </summary>
        /// <param name="isDryRun">Indicate if this is a dry run</param>
        /// <param name="url">The URL for the request</param>
        /// <param name="jobMode">The job mode to run (default here is Metadata job)</param>
        /// <returns>The run job results</returns>
        public Stream RunMetadataJobNow(bool isDryRun, string url, string jobMode)
        {
            return ProcessRequest(client =>
            {
                return client.RunMetadataJobNow(isDryRun, url, jobMode);
            });
        }

        /// <summary>
        /// Used to validate a webhook call
        /// </summary>
        /// <param name="validationToken">The token</param>
        /// <returns>The validation token</returns>
        public Stream MetadataWebHookCallback(string validationToken)
        {
            return ProcessRequest(client =>
            {
                //// Note: For some reason we can not read body content if the validation token in the URL, (WCF issue ?)
                var content = string.IsNullOrEmpty(validationToken) ? ReadBodyAsString() : default(string);
                return client.MetadataWebHookCallback(validationToken, content);
            });
        }

        /// <summary>
        /// Processes a request and returns the Json varient of data
        /// </summary>
        /// <param name="func">The function</param>
        /// <returns>THe stream to send to the response</returns>
        private static Stream ProcessRequest(Func<ApiServiceClient, string> func)
        {
            try
            {
                // Set JSON content type
                if (WebOperationContext.Current != null)
                {
                    WebOperationContext.Current.OutgoingResponse.ContentType = "application/json; charset=utf-8";
                }

                // Invoke
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);

                string results;

                try
                {
                    results = func.Invoke(new ApiServiceClient());
                }
                catch (Exception ex)
                {
                    if (ex is FaultException<ExceptionDetail> fault)
                    {
                        // Set code
                        WebOperationContext.Current.OutgoingResponse.StatusCode = ExceptionUtil.GetStatusCode(fault.Detail.Type);
                    }
                    else
                    {
                        WebOperationContext.Current.OutgoingResponse.StatusCode = ExceptionUtil.GetStatusCode(ex);
                    }

                    results = ex.Message;
                }

                writer.Write(results);

                writer.Flush();
                stream.Position = 0;

                return stream;
            }
            catch (Exception ex)
            {
                Logger.Error(Logger.Category.Unexpected, $"Failed to process request, failed with error '{ex.Message}'");
                throw;
            }
        }

        /// <summary>
        /// Reads body as a string content
        /// </summary>
        /// <returns>Stream as string</returns>
        private static string ReadBodyAsString()
        {
            using (var inputStream = OperationContext.Current.RequestContext.RequestMessage.GetBody<Stream>())
            {
                using (var reader = new StreamReader(inputStream, System.Text.Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
