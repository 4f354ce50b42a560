/*
 * Approves or rejects a pending workspace request identified by its Guid. HasPermissions loads the
 * request and its type configuration and requires the Approve permission. ExecuteInternal reloads
 * the request, refuses one that is not pending, applies the reviewer's edits from the approval
 * payload in memory, and then acts on the desired state. Approval saves the new state and runs
 * CreateOrUpdateWorkspaceAction with the request's JSON, restoring the old state if creation
 * fails. Rejection saves the state and mails the requestor, and a desired state of Pending writes
 * nothing.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using BRAREREN.MatchPoint.Workspaces.Core.SiteCollectionCreation;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Security.Principal;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    /// <summary>
    /// Carries the state the reviewer asked for back to the caller.
    /// </summary>
    public class WorkspaceRequestReviewResult
    {
        public ApprovalState approvalState;
    }

    public class WorkspaceRequestReviewAction : BaseWorkspaceDbAction<WorkspaceRequestReviewResult>
    {
        /// <summary>
        /// isOnPrem also goes to the base; it is kept here with the other dependencies so Approve
        /// can hand them on to CreateOrUpdateWorkspaceAction.
        /// </summary>
        private readonly bool isOnPrem;
        private readonly SharePointMailService mailService;
        private readonly IClientContextFactory clientContextFactory;
        private readonly string dbConnectionString;
        private readonly WebHeaderCollection headers;
        private readonly ApprovalState desiredApprovalState;
        private readonly ITokenResolver tokenResolver;
        private readonly IAdvancedSiteCreator advancedSiteCreator;
        private readonly IGroupHandler groupHandler;
        private readonly string onlineProvisioningApiUrl;
        private readonly string onlineMetadataApiUrl;
        private readonly Guid requestGuid;
        /// <summary>
        /// This value is parsed from the approval JSON at construction. Its Payload, TargetWebUrl
        /// and Comment override the stored request before any state change.
        /// </summary>
        private readonly WorkspaceApprovalPayload approvalPayload;

        public WorkspaceRequestReviewAction(
            ILogger logger,
            IRoleService roleService,
            string dbConnectionString,
            Lazy<TenantScopedWorkspacesDb> db,
            IClientContextFactory clientContextFactory,
            ISecurityGroupHandler securityGroupHandler,
            WebHeaderCollection headers,
            IPrincipal currentPrincipal,
            Guid requestGuid,
            ApprovalState desiredApprovalState,
            string approvalPayload,
            SharePointMailService mailService,
            bool isOnPrem = false,
            ITokenResolver tokenResolver = null,
            IAdvancedSiteCreator advancedSiteCreator = null,
            IGroupHandler groupHandler = null,
            string onlineProvisioningApiUrl = null,
            string onlineMetadataApiUrl = null
        ) : base(logger, db, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            this.isOnPrem = isOnPrem;
            this.mailService = mailService;
            this.clientContextFactory = clientContextFactory;
            this.dbConnectionString = dbConnectionString;
            this.headers = headers;
            this.desiredApprovalState = desiredApprovalState;
            this.tokenResolver = tokenResolver;
            this.advancedSiteCreator = advancedSiteCreator;
            this.groupHandler = groupHandler;
            this.onlineProvisioningApiUrl = onlineProvisioningApiUrl;
            this.onlineMetadataApiUrl = onlineMetadataApiUrl;
            this.requestGuid = requestGuid;
            this.approvalPayload = JsonConvert.DeserializeObject<WorkspaceApprovalPayload>(approvalPayload);
        }

        protected override WorkspaceRequestReviewResult ExecuteInternal()
        {
            var request = GetRequest(requestGuid);
            // Only a pending request is reviewed, so a second approval or rejection is refused.
            if (request.ApprovalState != ApprovalState.Pending)
            {
                throw new Exception($"Request with guid '{requestGuid}' is not pending");
            }
            // The reviewer's database identity is obtained for the current user against the
            // request's tenant URL; it is stored as Reviewer and named in the rejection mail.
            var reviewer = WorkspaceDbService.EnsureDbIdentityFromUserName(UserName, clientContextFactory, request.Payload.TenantUrl, LazyDb.Value);
            // These overrides exist only in memory and reach the database through the AddOrUpdate
            // calls in Approve or Reject.
            request = OverridePayloadInMemory(request, reviewer);

            switch (desiredApprovalState)
            {
                case ApprovalState.Approved:
                    Approve(request);
                    break;
                case ApprovalState.Rejected:
                    Reject(request);
                    break;
                // Pending runs no AddOrUpdate, so the stored request stays as it was and Pending
                // is returned.
                case ApprovalState.Pending:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return new WorkspaceRequestReviewResult
            {
                approvalState = desiredApprovalState
            };
        }

        private WorkspaceRequest OverridePayloadInMemory(WorkspaceRequest request, Identity reviewer)
        {
            // A null Payload keeps the stored JSON; otherwise the edited values replace it, so the
            // workspace is created from the reviewer's version.
            if (approvalPayload.Payload != null)
            {
                request.Value = JsonConvert.SerializeObject(approvalPayload.Payload);
            }

            // The reviewer can move the target, so a request for one URL can be approved under
            // another.
            if (approvalPayload.TargetWebUrl != null)
            {
                request.WorkspaceUrl = approvalPayload.TargetWebUrl;
            }

            request.Reviewer = reviewer;
            // Comment is copied even when null, replacing any earlier comment; it becomes the
            // reason shown in the rejection mail.
            request.Comment = approvalPayload.Comment;
            return request;
        }

        private void Approve(WorkspaceRequest request)
        {
            var oldApprovalState = request.ApprovalState;
            // The state is saved as Approved before creation starts, so the request already reads
            // as approved while CreateOrUpdateWorkspaceAction runs.
            request.ApprovalState = ApprovalState.Approved;
            LazyDb.Value.WorkspaceRequests.AddOrUpdate(request);

            try
            {
                // The workspace is built from the request's JSON and URL, which the reviewer may
                // have overridden, with the request's Guid as the last argument.
                new CreateOrUpdateWorkspaceAction(
                    Logger, RoleService, dbConnectionString, LazyDb,
                    request.WorkspaceUrl, clientContextFactory, SecurityGroupHandler,
                    request.Value, headers, CurrentPrincipal, mailService, isOnPrem, tokenResolver,
                    advancedSiteCreator, groupHandler, onlineProvisioningApiUrl, onlineMetadataApiUrl, request.Guid
                ).Execute();
            }
            catch
            {
                // On any failure the previous state is saved back together with the reviewer's
                // edits; by the check in ExecuteInternal that state is Pending. The exception is
                // then rethrown, so the request can be reviewed again.
                request.ApprovalState = oldApprovalState;
                LazyDb.Value.WorkspaceRequests.AddOrUpdate(request);

                throw;
            }
        }

        private void Reject(WorkspaceRequest request)
        {
            // State and overrides are saved before the mail is sent, so the rejection stays stored
            // even if sending throws.
            request.ApprovalState = ApprovalState.Rejected;
            LazyDb.Value.WorkspaceRequests.AddOrUpdate(request);

            SendWorkspaceRejectedMail(request);
        }

        private void SendWorkspaceRejectedMail(WorkspaceRequest request)
        {
            if (mailService == null)
            {
                return;
            }

            const string mailSubject = "Website Rejected";
            var mailContent = $@"
<div style=""width: 420px; margin: 40px auto; padding: 20px 40px; border: 1px solid #9fa19f;border-radius: 5px;"">
  <p><b>Website Rejected</b></p>
  <p>Unfortunately, your website request has been rejected.</p>
  <p>The reviewer has given the following reason:</p>
  <p>{(!string.IsNullOrEmpty(request.Comment) ? WebUtility.HtmlEncode(request.Comment) : "&ndash;")}</p>
  <p><b>{WebUtility.HtmlEncode(Convert.ToString(request.Payload.Values["Title"]))}</b></p>
  <p>{WebUtility.HtmlEncode(request.WorkspaceUrl)}</p>
  <p>Rejected by {WebUtility.HtmlEncode(request.Reviewer.Name)}</p>
</div>
<div style=""margin-top: 60px;width: 420px;margin: 0 auto;font-size: 14px;letter-spacing: 0px;color: #000000B3;opacity: 0.5;"">
  <p>You are receiving this email, because you have requested the creation of a website.</p>
</div>
";
            // An empty comment is shown as an en dash; the mail goes only to the requestor, using
            // the tenant URL from the request payload.
            mailService.SendMail(new[] { request.Requestor.ToDTO() }, request.Payload.TenantUrl, mailSubject, mailContent);
        }

        protected override bool HasPermissions()
        {
            // The request and config are loaded here for the check and again in ExecuteInternal; a
            // missing request or type config throws instead of denying.
            var request = GetRequest(requestGuid);
            var config = GetConfigFromRequest(request);

            var securityGroups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;
            var permMask = WorkspaceDbService.CurrentUserPermissions(UserName, IsGlobalAdmin(), config, securityGroups);
            return permMask.HasFlag(PermissionMask.Approve);
        }

        private WorkspaceTypeConfig GetConfigFromRequest(WorkspaceRequest request)
        {
            var config = LazyDb.Value.WorkspaceTypeConfigs.Query
                .Include(c => c.Assignments)
                .FirstOrDefault(w => w.TypeKey == request.Payload.WorkspaceTypeKey);

            if (config == null)
            {
                throw new Exception($"Config with typeKey '{request.Payload.WorkspaceTypeKey}' not found");
            }
            return config;
        }

        private WorkspaceRequest GetRequest(Guid guid)
        {
            // A Guid with no matching request gives null here and leads to the not-found exception
            // below.
            var request = LazyDb.Value.WorkspaceRequests.Query
                .FirstOrDefault(r => r.Guid == guid);

            if (request == null)
            {
                throw new Exception($"Request with guid '{guid}' not found");
            }
            return request;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.FailedToReviewWorkspace, ex);
        }
    }
}
