/*
 * Reports a site's state for workspace handling: an unfinished creation job, a workspace with its
 * provisioning job, or a plain site with basic details. ExecuteInternal checks the database job
 * first and contacts SharePoint only once that job is done, failed or absent. A workspace item
 * leads to a call to the provisioning service through GetProvisioningJob. A site without one
 * yields its title, description and the users of its owner, member and visitor groups. A failure
 * while reading the site is turned into a result only when the database job already carries the
 * Error flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using Web = Microsoft.SharePoint.Client.Web;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    public class GetWorkspaceStatusAction : BaseWorkspaceAction<WorkspaceStatus>
    {
        /// <summary>
        /// These three values are only passed to ProvisioningUtil.CreateBasicProvisioningRequest;
        /// the token resolver and online API URL are null when the caller does not supply them.
        /// </summary>
        private readonly WebHeaderCollection headers;
        private readonly ITokenResolver tokenResolver;
        private readonly string onlineProvisioningApiUrl;

        public GetWorkspaceStatusAction(ILogger logger, IRoleService roleService, IPrincipal currentPrincipal,
            Lazy<TenantScopedWorkspacesDb> lazyDb, string workspaceUrl, IClientContextFactory clientContextFactory,
            ISecurityGroupHandler securityGroupHandler, WebHeaderCollection headers, bool isOnPrem, ITokenResolver tokenResolver = null, string onlineProvisioningApiUrl = null)
            : base(logger, lazyDb, workspaceUrl, clientContextFactory, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            this.headers = headers;
            this.tokenResolver = tokenResolver;
            this.onlineProvisioningApiUrl = onlineProvisioningApiUrl;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.FailedToLoadWorkspaceStatus, ex);
        }

        protected override bool HasPermissions()
        {
            return true;
        }

        protected override WorkspaceStatus ExecuteInternal()
        {
            var job = WorkspaceJobManager.GetJob(LazyDb.Value, WorkspaceUrl);
            // Status is a flag set, so a job counts as running until Done or Error is set; while
            // it runs, the site is not queried and the job is returned with IsWorkspace false.
            if (job != null && !job.Status.HasFlag(WorkspaceJobStatus.Done) &&
                !job.Status.HasFlag(WorkspaceJobStatus.Error))
            {
                return new WorkspaceStatus
                {
                    IsWorkspace = false,
                    WorkspaceJob = job
                };
            }

            try
            {
                using (var clientContext = ClientContextFactory.Create(WorkspaceUrl))
                {
                    var workspaceItem = WorkspaceHelper.GetWorkspaceItem(clientContext);

                    if (workspaceItem != null)
                    {
                        // It might be the case, that the site was already created, but the provisioning did not yet finish
                        // so we want to check the provisioning status
                        var provisioningJob = WorkspaceHelper.GetWorkspaceConfigFromItem(workspaceItem, LazyDb.Value).ProvisioningConfig != null
                            ? GetProvisioningJob()
                            : null;

                        // The database job is returned alongside the provisioning job, which is
                        // null when the configuration has no ProvisioningConfig or the service
                        // returns an empty body.
                        return new WorkspaceStatus
                        {
                            IsWorkspace = true,
                            WorkspaceJob = job,
                            ProvisioningJob = provisioningJob
                        };
                    }

                    // The specified workspace is not an actual workspace, so we just check if it exists and return basic information

                    var web = clientContext.Web;

                    // This branch handles a site with no workspace item, so the users come from
                    // its associated owner, member and visitor groups.
                    var groupOwners = WorkspaceHelper.GetUsersInGroup(clientContext, web.AssociatedOwnerGroup);
                    var groupMembers = WorkspaceHelper.GetUsersInGroup(clientContext, web.AssociatedMemberGroup);
                    var groupVisitors = WorkspaceHelper.GetUsersInGroup(clientContext, web.AssociatedVisitorGroup);

                    // Title and Description are loaded in one ExecuteQuery round trip before they
                    // are read into the dictionary below.
                    clientContext.Load(web, w => w.Title, w => w.Description);
                    clientContext.ExecuteQuery();

                    var basicWebInfo = new Dictionary<string, object>
                    {
                        {"Title", web.Title},
                        {"Description", web.Description},
                        {"Owners", groupOwners.ToList()},
                        {"Members", groupMembers.ToList()},
                        {"Visitors", groupVisitors.ToList()}
                    };

                    return new WorkspaceStatus
                    {
                        IsWorkspace = false,
                        BasicWebInfo = basicWebInfo,
                        WorkspaceJob = job
                    };
                }
            }
            catch
            {
                // Only a job already marked Error turns the exception into a normal result, for
                // example a failed creation whose site cannot be opened; with no job or a Done
                // job, the exception propagates unchanged.
                if (job != null && job.Status.HasFlag(WorkspaceJobStatus.Error))
                {
                    return new WorkspaceStatus
                    {
                        IsWorkspace = false, WorkspaceJob = job
                    };
                }

                throw;
            }
        }

        private ProvisioningJob GetProvisioningJob()
        {
            try
            {
                // The workspace URL is used twice: as the first argument and as the targetWebUrl
                // value in the provision path.
                var httpWebRequest = ProvisioningUtil.CreateBasicProvisioningRequest(WorkspaceUrl, $"provision?targetWebUrl={WorkspaceUrl}", headers, ClientContextFactory, tokenResolver, onlineProvisioningApiUrl);
                using (var response = httpWebRequest.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (var streamReader = new StreamReader(responseStream))
                        {
                            var content = streamReader.ReadToEnd();
                            // An empty response body means no provisioning job and yields null;
                            // otherwise the JSON is deserialized into ProvisioningJob.
                            return string.IsNullOrEmpty(content) ? null : JsonConvert.DeserializeObject<ProvisioningJob>(content);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is wrapped with the original message, including an error status that
                // GetResponse raises as a WebException or JSON that cannot be parsed.
                throw new Exception($"Failed to call provisioning service and get job status: '{e.Message}'", e);
            }
        }
    }
}
