/*
 * Handles one request to create or update a workspace, meaning a SharePoint site described by a
 * typed configuration. The JSON payload is parsed in the constructor, and its event type selects
 * the path. An update runs synchronously: it validates the payload and an optional BeforeUpdate
 * webhook, writes the web and list item values, then fires AfterUpdate. A create validates
 * synchronously while recording job status in the database, then returns the URL at once. A
 * background task then creates the site collection, installs apps, applies taxonomy metadata with
 * retries, marks any linked approval request as created, fires AfterCreate, and can start template
 * provisioning and metadata-service registration. WorkspaceUrl is shared state: validation may
 * replace it with a counter-generated or webhook-returned URL, and every later step reads the
 * replaced value.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Logging;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Counters;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using BRAREREN.MatchPoint.Workspaces.Core.SiteCollectionCreation;
using BRAREREN.MatchPoint.Workspaces.Core.Webhooks;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OfficeDevPnP.Core.Extensions;
using OfficeDevPnP.Core.Utilities;
using System.Security.Principal;
using FieldType = BRAREREN.MatchPoint.Common.FieldType;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    /// <summary>
    /// Runs on top of BaseWorkspaceAction, which supplies the logger, the lazily opened tenant
    /// database, the client context factory, the security group handler and the mutable
    /// WorkspaceUrl that this class reads and may overwrite.
    /// </summary>
    public class CreateOrUpdateWorkspaceAction : BaseWorkspaceAction<CreateOrUpdateWorkspaceResult>
    {
        /// <summary>
        /// Used to open a new WorkspacesDbContext inside background work, so job status there is
        /// written through that context and not through LazyDb.
        /// </summary>
        private readonly string dbConnectionString;
        /// <summary>
        /// The incoming request headers. They are forwarded to every webhook call and to
        /// provisioning requests, and their Cookie and Authorization values are copied into the
        /// metadata registration request.
        /// </summary>
        private readonly WebHeaderCollection headers;
        /// <summary>
        /// Optional. When null, metadata registration sends the caller's Authorization header
        /// unchanged; it is also handed to the provisioning request builder.
        /// </summary>
        private readonly ITokenResolver tokenResolver;
        /// <summary>
        /// Optional; passed straight to CreateSiteCollectionAction.
        /// </summary>
        private readonly IAdvancedSiteCreator advancedSiteCreator;
        /// <summary>
        /// Optional; passed to the WorkspaceHelper calls and to the rollback DeleteWorkspaceAction.
        /// </summary>
        private readonly IGroupHandler groupHandler;

        /// <summary>
        /// Optional; when null, no ready mail is sent for an approved request.
        /// </summary>
        private readonly SharePointMailService mailService;
        /// <summary>
        /// The same object is later changed in place: ValidateInput replaces its Values with the
        /// default-merged dictionary, and ApplyMetaData removes Title and Description from it.
        /// </summary>
        private readonly WorkspacePayload payload; // contains event type creat or update as well as values and lang
        /// <summary>
        /// Id of a linked approval request. Guid.Empty, which is the constructor default, means
        /// none, and every request lookup and update is skipped.
        /// </summary>
        private readonly Guid requestGuid;
        /// <summary>
        /// Its nullness alone decides IsOnPrem; it is also the base address for provisioning calls.
        /// </summary>
        private readonly string onlineProvisioningApiUrl;
        /// <summary>
        /// When set, metadata registration is sent to this base address; otherwise it goes to a
        /// service path under the workspace URL.
        /// </summary>
        private readonly string onlineMetadataApiUrl;

        /// <summary>
        /// Runs once, before the class is first used, so SPFix.Taxonomy has been called before any
        /// instance does taxonomy work.
        /// </summary>
        static CreateOrUpdateWorkspaceAction()
        {
            SPFix.Taxonomy();
        }
        /// <summary>
        /// On-premises behaviour here depends only on whether onlineProvisioningApiUrl was
        /// supplied; the isOnPrem constructor argument is only passed on to the base class.
        /// </summary>
        private bool IsOnPrem => onlineProvisioningApiUrl == null;

        /// <summary>
        /// The payload is deserialized here, so its event type and type key are known before
        /// permission checks and execution read them. A default requestGuid equals Guid.Empty and
        /// means no linked request.
        /// </summary>
        public CreateOrUpdateWorkspaceAction(ILogger logger,
            IRoleService roleService,
            string dbConnectionString,
            Lazy<TenantScopedWorkspacesDb> db,
            string workspaceUrl,
            IClientContextFactory clientContextFactory,
            ISecurityGroupHandler securityGroupHandler,
            string json,
            WebHeaderCollection headers,
            IPrincipal currentPrincipal,
            SharePointMailService mailService,
            bool isOnPrem,
            ITokenResolver tokenResolver = null,
            IAdvancedSiteCreator advancedSiteCreator = null,
            IGroupHandler groupHandler = null,
            string onlineProvisioningApiUrl = null,
            string onlineMetadataApiUrl = null,
            Guid requestGuid = new Guid()) : base(logger, db, workspaceUrl, clientContextFactory, securityGroupHandler, roleService, currentPrincipal, isOnPrem)

        {
            this.mailService = mailService;
            this.payload = WorkspacePayload.Deserialize(json);
            this.requestGuid = requestGuid;
            this.headers = headers;
            this.tokenResolver = tokenResolver;
            this.advancedSiteCreator = advancedSiteCreator;
            this.groupHandler = groupHandler;
            this.dbConnectionString = dbConnectionString;
            this.onlineProvisioningApiUrl = onlineProvisioningApiUrl;
            this.onlineMetadataApiUrl = onlineMetadataApiUrl;
        }

        /// <summary>
        /// Picks the error code from the event type. Any type other than Create, including
        /// unsupported ones, is reported as FailedToUpdateWorkspace.
        /// </summary>
        protected override MPWorkspaceException TransformExceptionInternal(Exception ex)
        {
            if (payload.EventType == ClientEventType.Create)
            {
                return new MPWorkspaceException(ErrorCode.FailedToCreateWorkspace, ex);
            }

            return new MPWorkspaceException(ErrorCode.FailedToUpdateWorkspace, ex);
        }

        /// <summary>
        /// An update needs the user to be owner or admin of the existing site. Any other event
        /// needs the Create flag in the permission mask computed for the workspace type.
        /// </summary>
        protected override bool HasPermissions()
        {
            if (payload.EventType == ClientEventType.Update)
            {
                // The context is disposed as soon as the owner/admin answer is known.
                using (ClientContext ctx = ClientContextFactory.Create(WorkspaceUrl, false))
                {
                    return ctx.IsOwnerOrAdmin(UserName);
                }
            }

            // Assignments are loaded together with the config so they are present when
            // CurrentUserPermissions evaluates it.
            WorkspaceTypeConfig config = LazyDb.Value.WorkspaceTypeConfigs.Query.Include(c => c.Assignments)
                .FirstOrDefault(w => w.TypeKey == payload.WorkspaceTypeKey);
            // An unknown type key throws instead of returning false, so it surfaces as a failure
            // rather than as a denied permission.
            if (config == null)
            {
                throw new Exception("Config with typeKey '" + payload.WorkspaceTypeKey + "' not found");
            }

            // .Result blocks on the asynchronous group lookup; a failure there arrives wrapped in
            // an AggregateException.
            string[] userGroupNames = SecurityGroupHandler.GetAllSecurityGroups(UserName).Result;

            // The mask combines the user name, the global admin flag, the config and the user's
            // groups.
            var permissionMask = WorkspaceDbService.CurrentUserPermissions(UserName, IsGlobalAdmin(), config, userGroupNames);

            // Only the Create bit counts: a mask that grants other rights but not Create returns
            // false.
            return permissionMask.HasFlag(PermissionMask.Create);
        }

        /// <summary>
        /// Dispatches on the parsed event type; anything other than Create or Update throws.
        /// </summary>
        protected override CreateOrUpdateWorkspaceResult ExecuteInternal() // called in Execute method of BaseWorkspaceAction
        {
            if (payload.EventType == ClientEventType.Create)
            {
                return CreateWorkspace(payload);
            }

            if (payload.EventType == ClientEventType.Update)
            {
                return UpdateWorkspace(payload);
            }

            throw new Exception($"Event type '{payload.EventType}' is not supported.");
        }

        /// <summary>
        /// The order matters: configuration and list checks, then the current stored values, then
        /// form validation, then the BeforeUpdate webhook, and only then writes. Every early return
        /// leaves the site unchanged.
        /// </summary>
        private CreateOrUpdateWorkspaceResult UpdateWorkspace(WorkspacePayload payload)
        {
            using (ClientContext ctx = ClientContextFactory.Create(WorkspaceUrl, false))
            {
                // The config is chosen by the type key in the payload, not by the key stored on
                // the existing item.
                WorkspaceTypeConfigDTO wsConfig = WorkspaceDbService.GetWorkspaceConfigsInternal(LazyDb.Value)
                    .FirstOrDefault(c => c.TypeKey == payload.WorkspaceTypeKey);
                if (wsConfig == null)
                {
                    throw new Exception("Could not find workspace Config with key " + payload.WorkspaceTypeKey);
                }

                // Ensures the configured fields on the workspace list and returns that list; null
                // means the site has no workspace metadata list.
                List workspaceList = WorkspaceHelper.EnsureFields(ctx, wsConfig);
                if (workspaceList == null)
                {
                    throw new MPWorkspaceException(ErrorCode.MetadataDoNotExist);
                }

                ListItem workspaceItem = WorkspaceHelper.GetWorkspaceItem(ctx, workspaceList);
                if (workspaceItem == null)
                {
                    throw new MPWorkspaceException(ErrorCode.MetadataDoNotExist);
                }

                // Current stored values are read before any change. Edit-form validation and the
                // BeforeUpdate webhook receive them as the old values next to payload.Values.
                Dictionary<string, object> values = WorkspaceHelper.GetWorkspaceItemValues(wsConfig, workspaceItem, ctx, groupHandler);

                Dictionary<string, string> validationResults = WorkspaceHelper.ValidatePayloadInFormStatus(payload, wsConfig, FormStatus.Edit, groupHandler, values);
                if (validationResults.Count > 0)
                {
                    return new CreateOrUpdateWorkspaceResult
                    {
                        ValidationResults = validationResults
                    };
                }
                if (wsConfig.Webhooks?.Url != null)
                {
                    // A null webhook response is treated as an empty response with no validation
                    // errors. A non-empty result vetoes the update before anything is written.
                    var webhookResponse = (BeforeWebhookResponse)Webhook.Execute(WebhookEventType.BeforeUpdate, wsConfig.Webhooks, WorkspaceUrl, false, wsConfig,
                        headers, values, payload.Values, payload.Lcid, UserName) ?? new BeforeWebhookResponse();
                    if (webhookResponse.ValidationResults.Count > 0)
                    {
                        return new CreateOrUpdateWorkspaceResult
                        {
                            ValidationResults = webhookResponse.ValidationResults
                        };
                    }
                }

                // The web is updated before the list item; both use the payload values as they
                // stand.
                WorkspaceHelper.UpdateWeb(payload, ctx, groupHandler);
                WorkspaceHelper.UpdateItemValues(ctx, workspaceItem, payload.Values, wsConfig.Fields, IsOnPrem);

                if (wsConfig.Webhooks != null && wsConfig.Webhooks.Url != null)
                {
                    // Values are read again after the write, so AfterUpdate sees the stored state.
                    // No new-values dictionary is passed to it.
                    values = WorkspaceHelper.GetWorkspaceItemValues(wsConfig, workspaceItem, ctx, groupHandler);
                    Webhook.Execute(WebhookEventType.AfterUpdate, wsConfig.Webhooks, WorkspaceUrl, false, wsConfig, headers, values, null, payload.Lcid, UserName);
                }

                // Success carries only the URL; ValidationResults stays unset.
                return new CreateOrUpdateWorkspaceResult {WorkspaceUrl = WorkspaceUrl};
            }
        }

        /// <summary>
        /// Only validation is awaited. A job row records progress so callers can follow the
        /// background work. Status moves Validating, Validated, CreatingSiteCol, SiteColExists,
        /// InstallingApps, ApplyingMetadata and MetadataApplied; the app poll sets AppsInstalled
        /// later, and any failure sets Error.
        /// </summary>
        private CreateOrUpdateWorkspaceResult CreateWorkspace(WorkspacePayload payload)
        {
            // The job is created before the try, so a failure here never reaches the rollback
            // below. For a new site WorkspaceUrl may still be empty at this point.
            WorkspaceJob workspaceJob = WorkspaceJobManager.Create(LazyDb.Value, WorkspaceUrl, payload.WorkspaceTypeKey, UserName);
            int workspaceJobId = workspaceJob.Id;
            try
            {
                WorkspaceJobManager.UpdateStatus(LazyDb.Value, workspaceJobId, WorkspaceJobStatus.Validating, WorkspaceJobStatus.None, "Validating input");

                // validate input
                WorkspaceTypeConfigDTO wsConfig = WorkspaceDbService.GetWorkspaceConfigsInternal(LazyDb.Value)
                    .FirstOrDefault(c => c.TypeKey == payload.WorkspaceTypeKey);

                // The inner catch records Error on the job with a readable message and rethrows,
                // so the outer catch still logs and attempts the rollback delete.
                try
                {
                    // ValidateInput may overwrite WorkspaceUrl and payload.Values before anything
                    // else uses them.
                    Dictionary<string, string> validationResults = ValidateInput(payload, workspaceJobId, wsConfig);
                    if (validationResults.Count > 0)
                    {
                        // Returning validation results starts no background work, and the job
                        // status is not advanced past Validating.
                        return new CreateOrUpdateWorkspaceResult
                        {
                            ValidationResults = validationResults
                        };
                    }
                    WorkspaceJobManager.UpdateStatus(
                        LazyDb.Value,
                        workspaceJobId,
                        WorkspaceJobStatus.Validated,
                        WorkspaceJobStatus.Validating,
                        "Validating done.");
                }
                catch (Exception ex)
                {
                    // For an AggregateException the message of its first nested non-aggregate
                    // exception is stored; for other exceptions their own message is stored.
                    WorkspaceJobManager.UpdateStatus(LazyDb.Value, workspaceJobId, WorkspaceJobStatus.Error, WorkspaceJobStatus.Validating, GetFirstReadableExceptionMessage(ex as AggregateException) ?? ex.Message);
                    Logger.LogError(EventId, ex, ex.Message);
                    throw;
                }

                // Validation done, process everything else async
                Task.Run(() =>
                {
                    // The background task opens its own database context from the connection
                    // string; LazyDb is only read for the tenant id.
                    using (WorkspacesDbContext context = new WorkspacesDbContext(dbConnectionString))
                    {
                        TenantScopedWorkspacesDb db = new TenantScopedWorkspacesDb(context, LazyDb.Value.Tenant.TenantId);
                        try
                        {
                            // The site collection is created first, and its ProvisioningParameters
                            // are kept for the provisioning job further down.
                            SiteCollectionCreationResult provisioningResult = EnsureSiteCollectionCreated(db, workspaceJobId, wsConfig, payload);

                            // Returns once installation has been requested; completion is polled
                            // separately and does not block the steps below.
                            InstallApps(wsConfig, db, workspaceJobId);

                            // Util.Retry repeats the metadata step. A failed attempt on a newly
                            // created list deletes that list first, so the next attempt rebuilds
                            // its fields and item from scratch.
                            ListItem workspaceItem = Util.Retry(() =>
                            {
                                try
                                {
                                    EnsureTaxonomyFeatureEnabled();
                                    return ApplyMetaData(payload, db, workspaceJobId, wsConfig);
                                }
                                catch
                                {
                                    // When an existing list is reused it is never deleted; the
                                    // exception is simply rethrown to Util.Retry.
                                    if (wsConfig?.CreationOptions.UseExistingList ?? false)
                                    {
                                        throw;
                                    }

                                    using (ClientContext ctx = ClientContextFactory.Create(WorkspaceUrl, false))
                                    {
                                        // ?. skips the delete when no workspace list is found;
                                        // ExecuteQuery still runs the batch.
                                        WorkspaceHelper.GetWorkspaceList(ctx)?.DeleteObject();
                                        ctx.ExecuteQuery();
                                    }


                                    throw;
                                }
                            }, 20, 5000);

                            // For a linked approval request the state becomes Created with a UTC
                            // timestamp, the request is saved, and the requestor is mailed.
                            if (requestGuid != Guid.Empty)
                            {
                                WorkspaceRequest request = db.WorkspaceRequests.Query.FirstOrDefault(r => r.Guid == requestGuid);
                                request.ApprovalState = ApprovalState.Created;
                                request.Modified = DateTime.UtcNow;
                                db.WorkspaceRequests.AddOrUpdate(request);

                                SendWorkspaceReadyMail(request);
                            }


                            // AfterCreate reads the new item's stored values through a fresh
                            // context and sends no separate payload values.
                            if (wsConfig.Webhooks?.Url != null)
                            {
                                Dictionary<string, object> values;
                                using (ClientContext ctx = ClientContextFactory.Create(WorkspaceUrl, false))
                                {
                                    values = WorkspaceHelper.GetWorkspaceItemValues(wsConfig, workspaceItem, ctx, groupHandler);
                                }

                                Webhook.Execute(WebhookEventType.AfterCreate, wsConfig.Webhooks, WorkspaceUrl, false, wsConfig,
                                    headers, values, null, payload.Lcid, UserName);
                            }

                            // Metadata integration is on only when the config has a non-empty
                            // ConfigKey.
                            bool metadataIntegration = !string.IsNullOrEmpty(wsConfig.MetadataIntegration?.ConfigKey);

                            // Provisioning and registration failures are only logged here; they do
                            // not mark the job as Error.
                            try
                            {
                                // False means provisioning is not configured or has no template
                                // for this web's template. In that case registration, when
                                // enabled, happens immediately.
                                if (CreateProvisioningJob(wsConfig, provisioningResult?.ProvisioningParameters))
                                {
                                    if (metadataIntegration)
                                    {
                                        // Polls the provisioning job up to 100 times, 20 seconds
                                        // apart, so about 33 minutes, before stopping without
                                        // registering.
                                        Task.Run(() =>
                                        {
                                            for (int i = 0; i < 100; i++)
                                            {
                                                ProvisioningJobStatus status = GetProvisioningJobStatus();
                                                if (status == ProvisioningJobStatus.Successful)
                                                {
                                                    // Wait until the job is done and then register site collection for
                                                    // policies. We do not want to have a site that registers successfully
                                                    // with policies but then has all the lists created. This ensures that
                                                    // the site is fully created.
                                                    RegisterSiteForMetadataInheritance(wsConfig);
                                                    return;
                                                }

                                                // A failed provisioning job ends polling without
                                                // registering the site.
                                                if (status == ProvisioningJobStatus.Error)
                                                {
                                                    break;
                                                }
                                                System.Threading.Thread.Sleep(20000);
                                            }
                                        });
                                    }
                                }
                                else if (metadataIntegration)
                                {
                                    // With no provisioning job there is nothing to wait for, so
                                    // the site is registered directly.
                                    RegisterSiteForMetadataInheritance(wsConfig);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError(EventId, ex, ex.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the background steps is logged and marks the job as
                            // Error. No rollback delete runs on this path.
                            Logger.LogError(EventId, ex, ex.Message);
                            WorkspaceJobManager.UpdateStatus(db, workspaceJobId, WorkspaceJobStatus.Error, WorkspaceJobStatus.None, GetFirstReadableExceptionMessage(ex as AggregateException) ?? ex.Message);
                        }
                    }
                });

                // Returns before the background work finishes; its progress is visible only
                // through the job status.
                return new CreateOrUpdateWorkspaceResult {WorkspaceUrl = WorkspaceUrl};
            }
            catch (Exception ex)
            {
                // The rollback runs a DeleteWorkspaceAction for the current WorkspaceUrl. Its own
                // failure is logged and swallowed, so the original exception is the one rethrown.
                Logger.LogError(EventId, ex, ex.Message);
                try
                {
                    DeleteWorkspaceAction deleteAction = new DeleteWorkspaceAction(Logger, RoleService, LazyDb,
                        WorkspaceUrl, payload.Lcid, headers, ClientContextFactory, SecurityGroupHandler,
                        IsOnPrem, CurrentPrincipal,
                        groupHandler);
                    deleteAction.Execute();
                }
                catch (Exception innerEx)
                {
                    Logger.LogError(EventId, innerEx, innerEx.Message);
                }

                throw;
            }
        }

        /// <summary>
        /// Builds an HTML notice for the requestor of an approved request. The title, URL and
        /// reviewer name are HTML-encoded before they are inserted.
        /// </summary>
        private void SendWorkspaceReadyMail(WorkspaceRequest request)
        {
            if (mailService == null)
            {
                return;
            }

            // Subject and body text are fixed English strings and do not depend on payload.Lcid.
            string subject = "Website Approved";
            string body = $@"
<div style=""width: 420px; margin: 40px auto; padding: 20px 40px; border: 1px solid #9fa19f;border-radius: 5px;"">
  <p><b>Website Approved</b></p>
  <p>Your website has been approved and created.</p>
  <p>Click below to visit your new website.</p>
  <p><b>{WebUtility.HtmlEncode(Convert.ToString(request.Payload.Values["Title"]))}</b></p>
  <p><a href=""{WebUtility.HtmlEncode(request.WorkspaceUrl)}"">{WebUtility.HtmlEncode(request.WorkspaceUrl)}</a></p>
  <p>Approved by {WebUtility.HtmlEncode(request.Reviewer.Name)}</p>
</div>
<div style=""margin-top: 60px;width: 420px;margin: 0 auto;font-size: 14px;letter-spacing: 0px;color: #000000B3;opacity: 0.5;"">
  <p>You are receiving this email, because you have requested the creation of a website.</p>
</div>
";

            // The mail goes only to the requestor, and the workspace URL is passed along with the
            // subject and body.
            mailService.SendMail(new[] {request.Requestor.ToDTO()}, request.WorkspaceUrl, subject, body);
        }

        private void EnsureTaxonomyFeatureEnabled()
        {
            // Attention:
            // Enabling the Taxonomy Feature causes the site collection to perform a timer job
            // that creates all existing taxonomy fields in all new Benutzerprofile Sites
            // See: http://stackoverflow.com/a/25164427
            // But this will never happen in MatchPoint since we created our custom site assets list with taxonomy fields.
            // And we need the TaxonomyFieldAdded event receiver feature to copy the local terms to ".allterms" field.
            // The only solution is to wait until the feature is finally enabled.

            Util.Retry(() =>
            {
                FeatureCollection siteFeatures;
                // Each attempt opens a fresh context, so the feature list is reloaded from the
                // server every time.
                using (ClientContext ctx = ClientContextFactory.Create(WorkspaceUrl, false))
                {
                    siteFeatures = ctx.Site.Features;
                    ctx.Load(siteFeatures);
                    ctx.ExecuteQuery();
                }

                // Throwing while the feature with this definition id is missing makes Util.Retry
                // try again; success ends the loop.
                if (!siteFeatures.Any(f => f.DefinitionId == new Guid("73ef14b1-13a9-416b-a9b5-ececa2b0604c")))
                {
                    throw new Exception("Taxonomy Feature not enabled");
                }
            }, 100, 5000);
        }

        private Dictionary<string, string> ValidateInput(WorkspacePayload payload, int workspaceJobId, WorkspaceTypeConfigDTO wsConfig)
        {
            // ValidateWorkspaceConfig runs before the merge, so a null config fails there. Defaults
            // are merged before the payload is validated so required fields with configured
            // defaults pass.
            ValidateWorkspaceConfig(payload, wsConfig);
            payload.Values = MergeWithDefaultValues(payload.Values, wsConfig);

            // Creation options drive URL handling. Mode User expects a supplied URL, AutoIncrement
            // builds one from a counter, and Webhooks lets the BeforeCreate webhook return one.
            CreationOptions creationOptions = wsConfig.CreationOptions;
            UrlGenerationMode urlGenerationMode = creationOptions.UrlGeneration.Mode;

            // An empty WorkspaceUrl means a new site collection is created; a non-empty one
            // targets an existing site and is passed to the webhook as its existing-site flag.
            bool createNewSite = string.IsNullOrEmpty(WorkspaceUrl);

            switch (urlGenerationMode)
            {
                case UrlGenerationMode.User:
                    // In User mode the supplied URL must be absolute. An empty URL fails this
                    // check before the later empty-URL check is reached.
                    ValidateUrlAndManagedPath(creationOptions.ManagedPath, WorkspaceUrl);
                    break;
                case UrlGenerationMode.AutoIncrement:
                    if (createNewSite)
                    {
                        // The counter yields the next value for the configured key and pattern.
                        // For example, a value of 0042 with no managed path gives
                        // TenantUrl/sites/0042.
                        string incrementValue = CounterUtil.Next(
                            LazyDb.Value,
                            creationOptions.UrlGeneration.Key,
                            creationOptions.UrlGeneration.Pattern,
                            null);
                        string url = UrlUtility.Combine(payload.TenantUrl, creationOptions.ManagedPath ?? "sites", incrementValue);
                        ValidateUrlAndManagedPath(creationOptions.ManagedPath, url);

                        // An existing site at the generated URL aborts the request instead of
                        // reusing that site.
                        if (DoesSiteExistAction.Exists(ClientContextFactory, url))
                        {
                            throw new Exception("Please ask your admin to specify a different pattern or retry the operation.");
                        }

                        // The generated URL replaces WorkspaceUrl and is saved on the job and on
                        // any linked request, so later steps and the rollback target the new
                        // address.
                        WorkspaceUrl = url;
                        WorkspaceJobManager.UpdateUrl(LazyDb.Value, workspaceJobId, WorkspaceUrl);
                        UpdateRequestUrl(LazyDb.Value, requestGuid, WorkspaceUrl);
                    }

                    break;

                case UrlGenerationMode.Webhooks:
                    if (createNewSite)
                    {
                        // Webhooks mode for a new site needs a webhook URL, because only the
                        // webhook can supply the workspace URL.
                        if (string.IsNullOrEmpty(wsConfig.Webhooks?.Url))
                        {
                            throw new Exception(
                                $"You configured UrlGenerationMode as {urlGenerationMode}" + " but have not configured a " +
                                "webhook URL.");
                        }
                    }

                    break;
            }

            // Create-form validation runs on the merged values. Its errors return before the
            // webhook is called.
            Dictionary<string, string> validationResults = WorkspaceHelper.ValidatePayloadInFormStatus(payload, wsConfig, FormStatus.Create, groupHandler);
            if (validationResults.Count > 0)
            {
                return validationResults;
            }

            if (wsConfig.Webhooks?.Url != null)
            {
                // The BeforeCreate webhook gets no old values, only the payload values; a null
                // response counts as empty.
                BeforeCreateWebhookResponse webhookResponse = (BeforeCreateWebhookResponse)Webhook.Execute(WebhookEventType.BeforeCreate, wsConfig.Webhooks, WorkspaceUrl,
                    !createNewSite, wsConfig, headers, null, payload.Values, payload.Lcid, UserName) ?? new BeforeCreateWebhookResponse();
                if (webhookResponse.ValidationResults.Count > 0)
                {
                    // Webhook errors are added to the result, but the returned URL is still
                    // processed below.
                    validationResults.AddRange(webhookResponse.ValidationResults);
                }

                // A returned URL is accepted only in Webhooks mode for a new site; every other
                // combination throws. The accepted URL is stored on the job and request and
                // checked against the managed path.
                if (!string.IsNullOrEmpty(webhookResponse.WorkspaceUrl))
                {
                    if (urlGenerationMode == UrlGenerationMode.Webhooks)
                    {
                        if (!createNewSite)
                        {
                            throw new Exception(
                                "The web hook returned URL " + webhookResponse.WorkspaceUrl + " even though the web hook payload has " +
                                "UseCurrentSite set to true. " + "When creating a workspace on an an existing site collection, the " +
                                "web hook " + "must not return a workspace URL.");
                        }
                    }
                    else
                    {
                        throw new Exception(
                            "The web hook returned URL " + webhookResponse.WorkspaceUrl + " but UrlGenerationMode is set to " +
                            $"{urlGenerationMode}. " + "You must set it to Webhooks");
                    }

                    WorkspaceUrl = webhookResponse.WorkspaceUrl;
                    WorkspaceJobManager.UpdateUrl(LazyDb.Value, workspaceJobId, WorkspaceUrl);
                    UpdateRequestUrl(LazyDb.Value, requestGuid, WorkspaceUrl);
                    ValidateUrlAndManagedPath(creationOptions.ManagedPath, WorkspaceUrl);
                }
            }

            // Still empty here means no mode produced a URL, for example Webhooks mode with a
            // webhook that returned none.
            if (string.IsNullOrEmpty(WorkspaceUrl))
            {
                throw new Exception("'WorkspaceUrl' is empty.");
            }

            // Title uniqueness is checked against the child terms of the configured parent term,
            // using the default term store reached from the workspace URL's scheme, host and port.
            if (payload.Values.ContainsKey("Title"))
            {
                try
                {
                    string tenantUrl = new Uri(WorkspaceUrl).GetLeftPart(UriPartial.Authority);

                    using (ClientContext ctx = ClientContextFactory.Create(tenantUrl, false))
                    {
                        TaxonomySession session = TaxonomySession.GetTaxonomySession(ctx);
                        TermStore termStore = session.GetDefaultSiteCollectionTermStore();
                        ctx.Load(termStore);
                        ctx.ExecuteQuery();

                        // If the store's Name was not loaded, it is loaded again with retry and
                        // must report itself online.
                        if (!termStore.IsObjectPropertyInstantiated("Name"))
                        {
                            termStore.Context.Load(termStore);
                            termStore.Context.ExecuteQueryRetry();
                            if (!termStore.IsOnline)
                            {
                                throw new Exception("Term Store is currently not available.");
                            }
                        }

                        Term parentTerm;
                        try
                        {
                            // A malformed ParentTermId fails Guid.Parse here and is reported
                            // together with the configured id.
                            parentTerm = termStore.GetTerm(Guid.Parse(wsConfig.ParentTermId));
                        }
                        catch (Exception)
                        {
                            throw new Exception("Could not load parent term with id: " + wsConfig.ParentTermId);
                        }

                        ctx.Load(parentTerm.Terms);
                        ctx.ExecuteQuery();

                        // The comparison is exact and case-sensitive. A clash becomes a validation
                        // error on Title rather than an exception.
                        if (parentTerm.Terms.Any(t => t.Name == (string) payload.Values["Title"]))
                        {
                            validationResults["Title"] = "A site with this name already exists.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in this block, including the parent-term message above, is
                    // wrapped as FailedToExecuteTermStoreAction.
                    throw new MPWorkspaceException(ErrorCode.FailedToExecuteTermStoreAction, ex);
                }
            }

            return validationResults;
        }

        /// <summary>
        /// Does nothing for Guid.Empty or when no request matches the guid; otherwise it stores the
        /// new URL on the request.
        /// </summary>
        private void UpdateRequestUrl(TenantScopedWorkspacesDb db, Guid requestGuid, string workspaceUrl)
        {
            if (requestGuid != Guid.Empty)
            {
                WorkspaceRequest request = db.WorkspaceRequests.Query.FirstOrDefault(r => r.Guid == requestGuid);
                if (request != null)
                {
                    request.WorkspaceUrl = workspaceUrl;
                    LazyDb.Value.WorkspaceRequests.AddOrUpdate(request);
                }
            }
        }

        /// <summary>
        /// Fills in configured defaults for fields that are missing or null in the payload. A
        /// supplied dictionary is changed in place. Example: a field with default en becomes en
        /// when the payload lacks it or holds null, but stays de when the payload says de.
        /// </summary>
        private Dictionary<string, object> MergeWithDefaultValues(Dictionary<string, object> values, WorkspaceTypeConfigDTO wsConfig)
        {
            values = values ?? new Dictionary<string, object>();

            foreach (ConfigField field in wsConfig.Fields)
            {
                if (field.DefaultValue != null)
                {
                    object tmpValue;
                    values.TryGetValue(field.Id, out tmpValue);
                    if (tmpValue == null)
                    {
                        values[field.Id] = field.DefaultValue;
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Runs inside the Util.Retry in CreateWorkspace, so it may run several times. It brackets
        /// its work with ApplyingMetadata and MetadataApplied status updates.
        /// </summary>
        private ListItem ApplyMetaData(WorkspacePayload payload, TenantScopedWorkspacesDb db, int workspaceJobId, WorkspaceTypeConfigDTO wsConfig)
        {
            WorkspaceJobManager.UpdateStatus(db, workspaceJobId, WorkspaceJobStatus.ApplyingMetadata, WorkspaceJobStatus.None, "Applying metadata.");


            using (ClientContext ctx = ClientContextFactory.Create(WorkspaceUrl, false))
            {
                // Loads the parent term's id, term set and children in one round trip; the term
                // set id is needed to bind the taxonomy fields.
                var termStore = TaxonomyHelper.EnsureTermStore(ctx);
                var parent = termStore.GetTerm(Guid.Parse(wsConfig.ParentTermId));
                ctx.Load(parent, p => p.Id, p => p.TermSet, p => p.Terms);
                ctx.ExecuteQueryRetry();


                // The web is updated from the payload, and the resulting info supplies the Title
                // and Description used for the item and the term.
                Dictionary<string, string> webInfo = WorkspaceHelper.UpdateWeb(payload, ctx, groupHandler);


                // The list and its configured fields are ensured first, then a text column for the
                // type key, then the two taxonomy fields.
                WorkspaceHelper.EnsureList(ctx, wsConfig);
                var workspaceList = WorkspaceHelper.EnsureFields(ctx, wsConfig);
                // The last argument depends on whether the config reuses an existing list.
                FieldHelper.EnsureText(workspaceList.Fields, WorkspaceConstants.WorkspaceTypeKey, null, !wsConfig.CreationOptions.UseExistingList);
                EnsureWorkspaceTermFields(wsConfig, workspaceList, parent);

                ListItemCreationInformation itemCreateInfo = new ListItemCreationInformation();
                // Each run adds a new item to the workspace list.
                ListItem wsItem = workspaceList.AddItem(itemCreateInfo);

                wsItem[WorkspaceConstants.WorkspaceTypeKey] = wsConfig.TypeKey;
                // Title and Description are copied from the web info only when the config defines
                // those fields.
                if (wsConfig.Fields.Any(f => f.Id == "Title"))
                    wsItem["Title"] = webInfo["Title"];
                if (wsConfig.Fields.Any(f => f.Id == "Description"))
                    wsItem["Description"] = webInfo["Description"];
                wsItem.Update();

                // The item is created on the server before the taxonomy values are written to it
                // in a separate round trip.
                ctx.Load(wsItem);
                ctx.ExecuteQuery();

                WriteWorkspaceTermFieldValues(ctx, parent, webInfo, termStore, wsItem);

                // Title and Description are special fields and are already set using webInfo. They should not also
                // be assigned like other fields because that will cause additional unnecessary list operations.
                if (payload.Values.ContainsKey("Title"))
                {
                    payload.Values.Remove("Title");
                }
                if (payload.Values.ContainsKey("Description"))
                {
                    payload.Values.Remove("Description");
                }

                // The remaining payload values, without Title and Description, are written through
                // the shared update helper.
                WorkspaceHelper.UpdateItemValues(ctx, wsItem, payload.Values, wsConfig.Fields, IsOnPrem);

                WorkspaceJobManager.UpdateStatus(db, workspaceJobId, WorkspaceJobStatus.MetadataApplied,
                    WorkspaceJobStatus.ApplyingMetadata, "Metadata applied.");

                return wsItem;
            }
        }

        /**
         * Here we store the parent term in the Workspace Type field, but we store the child term in the Workspace field on
         * premise and do not store it online. On-premise, we have to create the term ourselves. Online, the platform does it
         * for us.
         */
        private void WriteWorkspaceTermFieldValues(ClientContext ctx, Term parentTerm, Dictionary<string, string> webInfo,
            TermStore termStore, ListItem wsItem)
        {
            // On premises a child term named after the web title is ensured under the parent term
            // in the store's default language and committed. Online no term is created here.
            Term term = null;
            if (IsOnPrem)
            {
                term = TaxonomyHelper.EnsureChildTerm(ctx, parentTerm, webInfo["Title"], termStore.DefaultLanguage);
                termStore.CommitAll();
            }

            // The Workspace field is written only on premises and only when a child term was
            // obtained.
            if (IsOnPrem && term != null)
            {
                // On premise we store only the term of the child
                FieldHelper.WriteFieldValue(ctx, wsItem, FieldType.Taxonomy, WorkspaceConstants.WorkspaceFieldName,
                    term.Id.ToString());
            }

            // On premise we store the term of the parent site
            // On the cloud, the workspace term is set by the operating service
            FieldHelper.WriteFieldValue(ctx, wsItem, FieldType.Taxonomy, WorkspaceConstants.WorkspaceTypeFieldName,
                parentTerm.Id.ToString());

            // A single update and query saves both taxonomy field values.
            wsItem.Update();
            ctx.Load(wsItem);
            ctx.ExecuteQueryRetry();
        }

        /// <summary>
        /// Creates or looks up both taxonomy fields and binds each to the parent term's term set,
        /// with retries. The last failure is rethrown with a fixed message prefix and the original
        /// as inner exception.
        /// </summary>
        private static void EnsureWorkspaceTermFields(WorkspaceTypeConfigDTO wsConfig, List workspaceList, Term parentTerm)
        {
            try
            {
                Util.Retry(() =>
                {
                    TaxonomyHelper.ConnectTaxonomyField(
                        FieldHelper.EnsureTaxonomy(workspaceList.Fields, WorkspaceConstants.WorkspaceTypeFieldName),
                        parentTerm.TermSet.Id);

                    TaxonomyHelper.ConnectTaxonomyField(
                        FieldHelper.EnsureTaxonomy(workspaceList.Fields, WorkspaceConstants.WorkspaceFieldName),
                        parentTerm.TermSet.Id);
                }, 20, 5000);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to set taxonomy settings for workspace terms: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the site collection through CreateSiteCollectionAction and brackets it with
        /// CreatingSiteCol and SiteColExists statuses.
        /// </summary>
        private SiteCollectionCreationResult EnsureSiteCollectionCreated(TenantScopedWorkspacesDb db,
            int workspaceJobId, WorkspaceTypeConfigDTO wsConfig, WorkspacePayload payload)
        {
            WorkspaceJobManager.UpdateStatus(db, workspaceJobId, WorkspaceJobStatus.CreatingSiteCol, WorkspaceJobStatus.None, "Creating site collection.");

            // A linked approval request supplies its Requestor to the creation action; with no
            // request, or none found, null is passed.
            var approvedRequest = (requestGuid == Guid.Empty) ? null : db.WorkspaceRequests.Query.FirstOrDefault(r => r.Guid == requestGuid);

            CreateSiteCollectionAction createAction = new CreateSiteCollectionAction(Logger, RoleService, WorkspaceUrl, wsConfig, payload, ClientContextFactory, SecurityGroupHandler, advancedSiteCreator, CurrentPrincipal, IsOnPrem, approvedRequest?.Requestor);
            SiteCollectionCreationResult result = createAction.Execute();

            WorkspaceJobManager.UpdateStatus(db, workspaceJobId, WorkspaceJobStatus.SiteColExists,
                WorkspaceJobStatus.CreatingSiteCol, "Created site collection.");

            return result;
        }

        /// <summary>
        /// Installs the fixed workspace app titles plus any configured additional apps; null
        /// additional apps are ignored.
        /// </summary>
        private void InstallApps(WorkspaceTypeConfigDTO wsConfig, TenantScopedWorkspacesDb db, int workspaceJobId)
        {
            // Copies the constant titles into a new list so the configured extras can be appended.
            List<string> appNames = WorkspaceConstants.WorkspaceAppTitles.ToList();
            appNames.AddRange(wsConfig.CreationOptions.AdditionalApps ?? Enumerable.Empty<string>());
            // The status message lists every requested app, joined with commas.
            WorkspaceJobManager.UpdateStatus(db, workspaceJobId, WorkspaceJobStatus.InstallingApps, WorkspaceJobStatus.None, "Installing apps: " + string.Join(", ", appNames.ToArray()));

            // this method checks whether the app already exists and either does nothing or installs it
            string[] newlyAddedApps = AppService.EnsureAppsInstalled(WorkspaceUrl, appNames, ClientContextFactory.GetCookieHeader(WorkspaceUrl), () => ClientContextFactory.Create(WorkspaceUrl, false), IsOnPrem);

            // Start in the background
            Task.Run(() =>
            {
                // Only the apps reported as newly added are polled; apps that were already present
                // are not waited for.
                AppService.PollAreAppsInstalled(() => ClientContextFactory.Create(WorkspaceUrl, false), newlyAddedApps)
                    .ContinueWith(result =>
                    {
                        // The continuation runs after the calling task's context is gone, so it
                        // opens its own database context. A failed poll marks the job as Error.
                        using (WorkspacesDbContext context = new WorkspacesDbContext(dbConnectionString))
                        {
                            WorkspaceJobManager.UpdateStatus(new TenantScopedWorkspacesDb(context, db.Tenant.TenantId), workspaceJobId, result.IsFaulted ? WorkspaceJobStatus.Error : WorkspaceJobStatus.AppsInstalled, WorkspaceJobStatus.InstallingApps, result.IsFaulted ? result.Exception.GetBaseException().Message : "Apps Installed.");
                        }
                    });
            });
        }

        /// <summary>
        /// Checks run in order, and the first failing one throws: the config must exist and have a
        /// parent term id, a base template and a Title field.
        /// </summary>
        private static void ValidateWorkspaceConfig(WorkspacePayload payload, WorkspaceTypeConfigDTO wsConfig)
        {
            if (wsConfig == null)
            {
                throw new Exception("Could not find site config with key " + payload.WorkspaceTypeKey);
            }

            if (string.IsNullOrEmpty(wsConfig.ParentTermId))
            {
                throw new Exception("Missing parent term id");
            }

            if (string.IsNullOrEmpty(wsConfig.CreationOptions.BaseTemplate))
            {
                throw new Exception("Missing baseTemplate in creationOptions");
            }

            if (wsConfig.Fields.All(f => f.Id != "Title"))
            {
                throw new Exception("Required field \"Title\" is missing in workspace config with key " + wsConfig.TypeKey);
            }
        }

        private static void ValidateUrlAndManagedPath(string managedPath, string url)
        {
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                throw new Exception("Invalid URL '" + url + "', must be a valid, absolute URL.");
            }

            if (string.IsNullOrEmpty(managedPath))
            {
                return;
            }

            string[] segments = url.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries);

            if (segments.Length < 2 ||
                !string.Equals(segments[segments.Length - 2], managedPath, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception("Workspace URL '" + url + "' and the configured managed path '" + managedPath +
                                    "' do not match.");
            }
        }

        /// <summary>
        /// Sends a request with the default method to the provisioning endpoint for this workspace
        /// and returns the Status of the deserialized ProvisioningJob.
        /// </summary>
        private ProvisioningJobStatus GetProvisioningJobStatus()
        {
            string query = "targetWebUrl=" + WorkspaceUrl;
            WebRequest request = ProvisioningUtil.CreateBasicProvisioningRequest(WorkspaceUrl, "/provision?" + query, headers, ClientContextFactory, tokenResolver, onlineProvisioningApiUrl);

            using (WebResponse webResponse = request.GetResponse())
            {
                using (Stream stream = webResponse.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string responseContentFromStream = reader.ReadToEnd();
                        ProvisioningJob job =
                            JsonConvert.DeserializeObject<ProvisioningJob>(responseContentFromStream);
                        return job.Status;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when template names, container or template web URL are not configured, or
        /// when none matches this web's template. Otherwise it posts a provisioning job and returns
        /// true once the response has been read.
        /// </summary>
        private bool CreateProvisioningJob(WorkspaceTypeConfigDTO wsConfig, ProvisioningParameters provisioningParameters)
        {
            if (wsConfig.ProvisioningConfig?.TemplateNames == null
                || string.IsNullOrEmpty(wsConfig.ProvisioningConfig.TemplateContainer)
                || string.IsNullOrEmpty(wsConfig.ProvisioningConfig.TemplateWebUrl))
            {
                return false;
            }

            string templateKey;
            using (ClientContext ctx = ClientContextFactory.Create(WorkspaceUrl, false))
            {
                ctx.Load(ctx.Web, w => w.WebTemplate, w => w.Configuration);
                ctx.ExecuteQuery();

                // The key joins template and configuration, for example STS and 0 give STS#0, and
                // selects the template names from the config.
                templateKey = ctx.Web.WebTemplate + "#" + Convert.ToString(ctx.Web.Configuration);
            }

            if (!wsConfig.ProvisioningConfig.TemplateNames.ContainsKey(templateKey))
            {
                return false;
            }

            string[] templateNames = wsConfig.ProvisioningConfig.TemplateNames[templateKey];

            string templateWebUrl = wsConfig.ProvisioningConfig.TemplateWebUrl;
            string templateContainer = wsConfig.ProvisioningConfig.TemplateContainer;

            // Only the first template name configured for the key is sent.
            string query = $"targetWebUrl={WorkspaceUrl}&templateWebUrl={templateWebUrl}&templateContainer={templateContainer}&templateName={templateNames[0]}";

            WebRequest request = ProvisioningUtil.CreateBasicProvisioningRequest(WorkspaceUrl, $"/provision?{query}",
                headers, ClientContextFactory, tokenResolver, onlineProvisioningApiUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            using (Stream dataStream = request.GetRequestStream())
            {
                using (StreamWriter writer = new StreamWriter(dataStream))
                {
                    // The site creation's provisioning parameters form the JSON body; the response
                    // content is read and then discarded.
                    writer.Write(JsonConvert.SerializeObject(provisioningParameters));
                }
            }

            using (WebResponse webResponse = request.GetResponse())
            {
                using (Stream stream = webResponse.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        reader.ReadToEnd();
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until registration finishes. Failures are logged and rethrown with a readable
        /// message taken from inside the AggregateException that Wait produces.
        /// </summary>
        private void RegisterSiteForMetadataInheritance(WorkspaceTypeConfigDTO wsConfig)
        {
            try
            {
                RegisterSiteForMetadataInheritance(WorkspaceUrl, wsConfig.MetadataIntegration.ConfigKey, headers, ClientContextFactory,
                    tokenResolver).Wait();
            }
            catch (Exception ex)
            {
                Logger.LogError(EventId, ex, ex.Message);
                throw new Exception("Failed to register site collection for MatchPoint Metadata Service: " + (GetFirstReadableExceptionMessage(ex as AggregateException) ?? ex.Message));
            }
        }

        /// <summary>
        /// Sends a PATCH whose JSON body holds the workspace URL. All headers are cleared first,
        /// then only Cookie and Authorization are set.
        /// </summary>
        private async Task RegisterSiteForMetadataInheritance(string workspaceUrl, string metadataConfigKey,
            WebHeaderCollection currentHeaders, IClientContextFactory clientContextFactory,
            ITokenResolver tokenResolver = null)
        {
            string url = GetRegisterMetadataApiUrl(workspaceUrl, metadataConfigKey);
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Headers.Clear();
            request.Headers.Set("Cookie", currentHeaders.Get("Cookie"));
            // The resolver may exchange the caller's token for a metadata token; when there is no
            // resolver, or it returns null, the original Authorization value is sent.
            request.Headers.Set("Authorization", tokenResolver?.GetMetadataToken(currentHeaders.Get("Authorization")) ?? currentHeaders.Get("Authorization"));

            // Credentials come from the context factory in addition to the forwarded headers.
            request.Credentials = clientContextFactory.GetCredentials();
            request.Method = "PATCH";
            request.ContentType = "application/json";
            using (Stream requestStream = request.GetRequestStream())
            using (StreamWriter streamWriter = new StreamWriter(requestStream))
            {
                await streamWriter.WriteAsync("{\"url\": \"" + workspaceUrl + "\"}");
            }

            // The response is read fully only so the call completes; its content is ignored.
            using (WebResponse webResponse = request.GetResponse())
            using (Stream responseStream = webResponse.GetResponseStream())
            using (StreamReader reader = new StreamReader(responseStream))
            {
                await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// With an online metadata address, the route is appended to it, for example
        /// /public/configs/abc/url_assignments for key abc. Otherwise it is built under the
        /// workspace's _vti_bin service path with a /metadata prefix.
        /// </summary>
        private string GetRegisterMetadataApiUrl(string workspaceUrl, string metadataConfigKey)
        {
            if (!string.IsNullOrEmpty(onlineMetadataApiUrl))
            {
                return UrlUtility.Combine(onlineMetadataApiUrl, $"/public/configs/{metadataConfigKey}/url_assignments");
            }

            return UrlUtility.Combine(workspaceUrl + "/_vti_bin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/Api.svc/", $"/metadata/public/configs/{metadataConfigKey}/url_assignments");
        }

        /// <summary>
        /// Returns null for a non-aggregate input, so callers fall back to ex.Message with ??.
        /// Otherwise it follows the first inner exception while that is itself an
        /// AggregateException. Example: aggregate(aggregate(IOException x)) yields x; an aggregate
        /// with no inner exceptions yields its own message.
        /// </summary>
        private string GetFirstReadableExceptionMessage(AggregateException ex)
        {
            if (ex == null) return null;

            if (ex.InnerExceptions.Count == 0)
            {
                return ex.Message;
            }

            Exception tmp = ex.InnerExceptions[0];
            AggregateException agg = tmp as AggregateException;
            if (agg != null) return GetFirstReadableExceptionMessage(agg);
            return tmp.Message;
        }
    }
}
