/*
 * Creates a site collection for a workspace URL and returns a result carrying the creation
 * strategy, the elapsed time and the provisioning parameters. ExecuteInternal returns null when a
 * site already answers at the URL. Otherwise it resolves the owning user through a context on the
 * URL's authority, builds SiteCreationProperties, and hands them to the optional advanced creator,
 * falling back to tenant-level creation that is polled until it finishes. The owner field is
 * written in ExecuteInternal before GetAdditionalProvisioningParameters reads it, so that method
 * relies on running after the owner has been resolved.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using BRAREREN.MatchPoint.Workspaces.Core.SiteCollectionCreation;
using Microsoft.Extensions.Logging;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Tenant = Microsoft.Online.SharePoint.TenantAdministration.Tenant;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions {
    public class CreateSiteCollectionAction : BaseWorkspaceAction<SiteCollectionCreationResult> {
        private readonly string baseTemplate;
        private readonly CreationOptions creationOptions;
        private readonly IAdvancedSiteCreator advancedSiteCreator;
        /// <summary>
        /// Read for its Values and WorkspaceTypeKey when the provisioning parameters are assembled,
        /// and passed as is to the advanced creator.
        /// </summary>
        private readonly WorkspacePayload payload = null;
        private readonly uint lcid;
        private readonly bool isOnPrem;
        private readonly Identity onBehalfOf = null;
        private readonly System.Collections.Generic.Dictionary<string, string> customProvisioningParameters;
        /// <summary>
        /// Set during ExecuteInternal from the resolved user: the login name on-premises, the
        /// e-mail address otherwise.
        /// </summary>
        private string owner;

        public CreateSiteCollectionAction(ILogger logger, IRoleService roleService, string workspaceUrl, WorkspaceTypeConfigDTO wsConfig, WorkspacePayload payload, IClientContextFactory clientContextFactory, ISecurityGroupHandler securityGroupHandler, IAdvancedSiteCreator advancedSiteCreator, IPrincipal currentPrincipal, bool isOnPrem, Identity onBehalfOf = null)
            : base(logger, null, workspaceUrl, clientContextFactory, securityGroupHandler, roleService, currentPrincipal, isOnPrem) {
            this.payload = payload;
            baseTemplate = wsConfig.CreationOptions.BaseTemplate;
            creationOptions = wsConfig.CreationOptions;
            this.advancedSiteCreator = advancedSiteCreator;
            // A configured LCID of 0 counts as unset and becomes 1033; any non-zero value is used
            // as given.
            lcid = (uint)(wsConfig.CreationOptions.Lcid != 0
                ? wsConfig.CreationOptions.Lcid
                : 1033); // Default to English
            this.isOnPrem = isOnPrem;
            this.onBehalfOf = onBehalfOf;
            customProvisioningParameters = wsConfig.ProvisioningConfig?.CustomParameters;
        }

        protected override bool HasPermissions() {
            return true;
        }

        /// <summary>
        /// Every failure, whatever its type, is mapped to FailedToCreateSiteCollection, carrying
        /// the original exception.
        /// </summary>
        protected override MPWorkspaceException TransformExceptionInternal(Exception ex) {
            return new MPWorkspaceException(ErrorCode.FailedToCreateSiteCollection, ex);
        }

        protected override SiteCollectionCreationResult ExecuteInternal() {
            // An existing site yields a null result rather than an error, so callers must treat
            // null as already present.
            if (DoesSiteExistAction.Exists(ClientContextFactory, WorkspaceUrl))
                return null;

            User owningUser;
            using (var ctx = ClientContextFactory.Create(new Uri(WorkspaceUrl).GetLeftPart(UriPartial.Authority))) {
                owningUser = WorkspaceHelper.EnsureAndLoadUser(ctx, onBehalfOf?.Claim ?? UserName);
            }

            owner = isOnPrem ? owningUser.LoginName
                                                          : owningUser.Email;
            var properties = new SiteCreationProperties {
                Url = WorkspaceUrl,
                Title = WorkspaceUrl.Split('/').Last(),
                Owner = owner,
                Template = baseTemplate,
                Lcid = lcid,
            };

            var stopWatch = Stopwatch.StartNew();
            // The classic path runs when no advanced creator is injected or when TryCreate returns
            // null; the stopwatch covers whichever path runs, including all polling.
            var result = advancedSiteCreator?.TryCreate(properties, ClientContextFactory, creationOptions, payload)
                         ?? CreateUsingClassicApproach(properties);
            result.ProvisioningParameters = GetAdditionalProvisioningParameters(result.ProvisioningParameters, customProvisioningParameters);
            result.Duration = stopWatch.ElapsedMilliseconds;
            Logger.Log(LogLevel.Information,
                $"Created site collection using strategy {result.CreationStrategy} in {result.Duration}ms");
            return result;
        }

        /// <summary>
        /// Merges workspace data into the parameters returned by the creator. Each payload value is
        /// added as "field_" plus its key with the value's string form, e.g. key Budget with 100
        /// becomes field_Budget = "100". Next come the owner, URL, template, LCID and type key,
        /// then each custom parameter as "customParameter_" plus its key. The same instance it was
        /// given is returned.
        /// </summary>
        private ProvisioningParameters GetAdditionalProvisioningParameters(ProvisioningParameters provisioningParameters, System.Collections.Generic.Dictionary<string, string> customParameters) {
            foreach (var pair in payload.Values) {
                provisioningParameters.Add("field_" + pair.Key, pair.Value.ToString());
            }
            provisioningParameters.WorkspaceOwner = owner;
            provisioningParameters.WorkspaceUrl = WorkspaceUrl;
            provisioningParameters.SiteTemplate = baseTemplate;
            provisioningParameters.Lcid = lcid.ToString();
            provisioningParameters.WorkspaceTypeKey = payload.WorkspaceTypeKey;
            if(customParameters != null) {
                foreach (var key in customParameters.Keys) {
                    provisioningParameters.Add("customParameter_" + key, customParameters[key]);
                }
            }
            return provisioningParameters;
        }

        private SiteCollectionCreationResult CreateUsingClassicApproach(SiteCreationProperties properties) {
            // Site creation goes through the tenant admin site derived from the new site's URL; a
            // RequestTimeout of -1 is the infinite timeout value, so the create call is not cut
            // off locally.
            using (var tenantCtx = ClientContextFactory.Create(Util.GetTenantAdminUrl(properties.Url))) {
                tenantCtx.RequestTimeout = -1;
                var tenant = new Tenant(tenantCtx);
                SpoOperation op = tenant.CreateSite(properties);
                tenantCtx.Load(op, i => i.IsComplete, i => i.HasTimedout);
                tenantCtx.ExecuteQuery();
                // Polls every five seconds, reloading only the two status flags, until the
                // operation completes or the service marks it timed out; nothing local limits the
                // number of polls.
                while (!op.IsComplete && !op.HasTimedout) {
                    System.Threading.Thread.Sleep(5 * 1000);
                    op.RefreshLoad();
                    tenantCtx.ExecuteQuery();
                }

                // A timed-out operation surfaces as a plain exception, which
                // TransformExceptionInternal maps to FailedToCreateSiteCollection.
                if (op.HasTimedout) throw new Exception("Operation has timedout.");
                return new SiteCollectionCreationResult("Classic", op);
            }
        }
    }
}
