/*
 * Deletes a workspace's registration from its site. It reads the workspace list item, resolves the
 * workspace type config from the database, and lets a configured BeforeDelete webhook veto the
 * deletion with validation results. On-premises it then deprecates the workspace's taxonomy term,
 * and finally it deletes the workspace list and fires AfterDelete. A site with no workspace item
 * counts as already deleted, and term deprecation failures are logged without stopping the list
 * deletion.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using BRAREREN.MatchPoint.Workspaces.Core.Webhooks;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    public class DeleteWorkspaceResult {
        public bool SuccessState { get; set; }
        /// <summary>
        /// Filled only when the BeforeDelete webhook returns validation messages; null on
        /// successful results.
        /// </summary>
        public Dictionary<string, string> ValidationResults;
    }

    public class DeleteWorkspaceAction : BaseWorkspaceAction<DeleteWorkspaceResult> {
        private readonly IGroupHandler groupHandler;
        private readonly WebHeaderCollection headers;
        private readonly int lcid;
        private readonly bool isOnPrem;

        public DeleteWorkspaceAction(ILogger logger, IRoleService roleService, Lazy<TenantScopedWorkspacesDb> lazyDb, string workspaceUrl, int lcid, WebHeaderCollection headers, IClientContextFactory clientContextFactory, ISecurityGroupHandler securityGroupHandler, bool isOnPrem, IPrincipal currentPrincipal, IGroupHandler groupHandler = null)
            : base(logger, lazyDb, workspaceUrl, clientContextFactory, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
            this.groupHandler = groupHandler;
            this.headers = headers;
            this.lcid = lcid;
            this.isOnPrem = isOnPrem;
        }

        protected override bool HasPermissions() {
            return true;
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            // MPWorkspaceException instances pass through unchanged so their specific error code
            // survives; anything else becomes FailedToDeleteWorkspace.
            return ex is MPWorkspaceException
                ? (MPWorkspaceException)ex
                : new MPWorkspaceException(ErrorCode.FailedToDeleteWorkspace, ex);
        }
        protected override DeleteWorkspaceResult ExecuteInternal() {
            using (var ctx = ClientContextFactory.Create(WorkspaceUrl)) {
                var item = WorkspaceHelper.GetWorkspaceItem(ctx);
                if (item == null)
                    return new DeleteWorkspaceResult() { SuccessState = true };

                var config = WorkspaceHelper.GetWorkspaceConfigFromItem(item, LazyDb.Value);
                if (config == null) throw new Exception("Could not find workspace Config for workspace " + WorkspaceUrl);

                // Webhooks run only when a webhook URL is configured; the current item values are
                // sent to BeforeDelete so the endpoint can judge the deletion.
                if (config.Webhooks != null && config.Webhooks.Url != null) {
                    var workspaceItemValues = WorkspaceHelper.GetWorkspaceItemValues(config, item, ctx, groupHandler);

                    var beforeDeleteResponse =
                     (BeforeWebhookResponse)Webhook.Execute(WebhookEventType.BeforeDelete, config.Webhooks, WorkspaceUrl, false, config, headers,
                         workspaceItemValues, null, userName: UserName, lcid: this.lcid);
                    // Any validation message aborts before anything is deleted, returning
                    // SuccessState false together with the messages.
                    if (beforeDeleteResponse.ValidationResults.Count > 0) {
                        return new DeleteWorkspaceResult { ValidationResults = beforeDeleteResponse.ValidationResults, SuccessState = false };
                    }
                }
                try {
                    if (item != null && isOnPrem) {
                        // On-premises the workspace field holds a taxonomy value whose term GUID
                        // identifies the term to deprecate.
                        var workspaceValue = (TaxonomyFieldValue)item[WorkspaceConstants.WorkspaceFieldName];

                        TaxonomyHelper.DeprecateTerm(ctx, Guid.Parse(workspaceValue.TermGuid));
                    }
                } catch (Exception e) {
                    // The exception is only logged, so a failed deprecation still leads to a
                    // successful result.
                    Logger.LogError(this.EventId, e, e.Message);
                } finally {
                    // Runs in finally, so list deletion and the AfterDelete webhook happen whether
                    // or not deprecation threw; AfterDelete is sent without item values.
                    ctx.Web.Lists.GetByTitle(WorkspaceConstants.WorkspaceListName).DeleteObject();
                    ctx.ExecuteQuery();
                    if (config.Webhooks != null && config.Webhooks.Url != null) {
                        Webhook.Execute(WebhookEventType.AfterDelete, config.Webhooks, WorkspaceUrl, false, config, headers, null, null, userName: UserName, lcid: this.lcid);

                    }
                }
            }
            return new DeleteWorkspaceResult() { SuccessState = true };
        }
    }
}
