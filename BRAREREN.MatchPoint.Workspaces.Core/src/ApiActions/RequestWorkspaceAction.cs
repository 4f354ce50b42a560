/*
 * Records a user's request for a new workspace and notifies those who must approve it. The
 * constructor parses the JSON once into a WorkspacePayload and keeps the raw text, which is stored
 * unchanged as the request value. HasPermissions checks that the caller may request the chosen
 * workspace type. ExecuteInternal then saves the request and either posts it to the type's
 * approval webhook or mails the type's direct approvers.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    /// <summary>
    /// ExecuteInternal returns this result with ValidationResults left null.
    /// </summary>
    public class RequestWorkspaceResult 
    {
        public Dictionary<string,string> ValidationResults;
    }

    public class RequestWorkspaceAction : BaseWorkspaceAction<RequestWorkspaceResult>
    {
        private readonly WorkspacePayload payload;
        private readonly SharePointMailService mailService;
        private readonly string jsonPayload;

        public RequestWorkspaceAction(
            ILogger logger, 
            IRoleService roleService, 
            Lazy<TenantScopedWorkspacesDb> db, 
            string workspaceUrl, 
            IClientContextFactory clientContextFactory, 
            ISecurityGroupHandler securityGroupHandler, 
            IPrincipal currentPrincipal, 
            string json, 
            SharePointMailService mailService,
            bool isOnPrem = false
        ) : base(logger, db, workspaceUrl, clientContextFactory, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            this.mailService = mailService;
            jsonPayload = json;
            // Parsing happens at construction, so JSON that Deserialize rejects fails before
            // HasPermissions or ExecuteInternal can run.
            payload = WorkspacePayload.Deserialize(json);
        }

        protected override RequestWorkspaceResult ExecuteInternal()
        {
            // The current user's database identity is obtained for the payload's tenant URL and
            // attached to the saved request as its requestor.
            var requestor = WorkspaceDbService.EnsureDbIdentityFromUserName(UserName, ClientContextFactory, payload.TenantUrl, LazyDb.Value);
            var requests = LazyDb.Value.WorkspaceRequests;

            // The type configuration is matched by the payload's WorkspaceTypeKey and yields null
            // for an unknown key. The condition below reads WorkspaceTypeConfig, so it needs a
            // match, the same configuration that HasPermissions looks up.
            var request = requests.AddOrUpdate(new WorkspaceRequest
            {
                Value = jsonPayload,
                Requestor = requestor,
                WorkspaceUrl = WorkspaceUrl,
                WorkspaceTypeConfig = LazyDb.Value.WorkspaceTypeConfigs.Query.FirstOrDefault(c => c.TypeKey == payload.WorkspaceTypeKey)
            });

            // The webhook is used only when approval is enabled and a webhook URL is set; in every
            // other case, including approval being disabled, the direct approvers are emailed.
            if (request.WorkspaceTypeConfig.IsApprovalEnabled && !string.IsNullOrWhiteSpace(request.WorkspaceTypeConfig.Config.ApprovalWorkflow.WebhookUrl))
            {
                SendWebhookRequest(request);
            }
            else
            {
                var approvers = WorkspaceDbService.GetDirectApprovers(request.WorkspaceTypeConfig);
                SendWorkspaceApprovalNeededEmails(approvers, request, payload.TenantUrl);
            }
            return new RequestWorkspaceResult();
        }

        private void SendWebhookRequest(WorkspaceRequest request)
        {
            // The single request is wrapped in a one-element queryable so the DTO mapper can
            // convert it, and the first DTO is serialized as the webhook body.
            var webhookPayload = JsonConvert.SerializeObject(
                WorkspaceDbService.GetWorkspaceRequestDTOs(new List<WorkspaceRequest>
                {
                    request
                }.AsQueryable()).FirstOrDefault());

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.WorkspaceTypeConfig.Config.ApprovalWorkflow.WebhookUrl);
            if (!string.IsNullOrEmpty(webhookPayload))
            {
                httpRequest.Content = new StringContent(webhookPayload, Encoding.UTF8, "application/json");
            }

            using (var client = new HttpClient())
            {
                // The POST is waited on synchronously and the response is discarded; SendAsync
                // raises only for transport failures, so an error status code does not throw here.
                _ = client.SendAsync(httpRequest).Result;
            }
        }

        private void SendWorkspaceApprovalNeededEmails(IEnumerable<IdentityDTO> approvers, WorkspaceRequest request, string siteUrl)
        {
            // Without a mail service no approver is notified, and the request still counts as
            // submitted with an empty result.
            if (mailService == null)
            {
                return;
            }

            const string mailSubject = "New Website to Approve";
            var mailContent = $@"
<div style=""width: 420px; margin: 40px auto; padding: 20px 40px; border: 1px solid #9fa19f;border-radius: 5px;"">
  <p><b>Website Approval</b></p>
  <p>Your action as a website approver is required. There is a new website request waiting for your approval.</p>
  <p>Please head over to the list of pending website requests and approve or reject the request.</p>
  <p><b>{WebUtility.HtmlEncode(Convert.ToString(request.Payload.Values["Title"]))}</b></p>
  <p>Requested by {WebUtility.HtmlEncode(request.Requestor.Name)}</p>
</div>
<div style=""margin-top: 60px;width: 420px;margin: 0 auto;font-size: 14px;letter-spacing: 0px;color: #000000B3;opacity: 0.5;"">
  <p>You are receiving this email, because you are in the role of website approver.</p>
  <p>If you no longer want to receive these emails, please talk to your administrator about removing you from the website approvers role.</p>
</div>
";
            // The payload's Title value and the requestor's name are HTML-encoded in the body
            // above; the mail goes to the approvers with the tenant URL as the site.
            mailService.SendMail(approvers, siteUrl, mailSubject, mailContent);
        }

        protected override bool HasPermissions()
        {
            var config = LazyDb.Value.WorkspaceTypeConfigs.Query
                .Include(c => c.Assignments)
                .FirstOrDefault(w => w.TypeKey == payload.WorkspaceTypeKey);

            if (config == null)
            {
                throw new Exception($"Config with typeKey '{payload.WorkspaceTypeKey}' not found");
            }

            var securityGroups = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;
            var permMask = WorkspaceDbService.CurrentUserPermissions(UserName, IsGlobalAdmin(), config, securityGroups);
            // Request permission is computed from the user name, global admin status, the type's
            // assignments loaded by Include, and the user's security groups; an unknown type key
            // throws instead of returning false.
            return permMask.HasFlag(PermissionMask.Request);
        }

        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            return new MPWorkspaceException(ErrorCode.FailedToRequestWorkspace, ex);
        }
    }
}
