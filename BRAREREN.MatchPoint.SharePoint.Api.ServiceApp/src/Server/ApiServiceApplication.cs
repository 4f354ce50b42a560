using Microsoft.IdentityModel.Claims;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.Utilities;
using Newtonsoft.Json;
using BRAREREN.License.Core;
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Exceptions;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.Serializers;
using BRAREREN.MatchPoint.Governance.Core.Common;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Api.Actions.Revisions;
using BRAREREN.MatchPoint.Governance.Core.Api.Payloads;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Revisions;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.TimerJobs;
using PingAction = BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.PingAction;
using Microsoft.SharePoint.Client;
using BRAREREN.MatchPoint.Config.Core.Database.Models;
using BRAREREN.MatchPoint.Config.Core.Serialization;
using BRAREREN.MatchPoint.Config.Core.Services.Hub;
using BRAREREN.MatchPoint.Config.Core.Services.Management;
using BRAREREN.MatchPoint.Workspaces.Core;
using BRAREREN.MatchPoint.Workspaces.Core.ApiActions;
using BRAREREN.MatchPoint.Common.Provisioning;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Governance.Core;
using BRAREREN.MatchPoint.Provisioning.Core.ApiActions;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Hub;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Management;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Provisioning;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using BRAREREN.MatchPoint.Workspaces.Core.SiteCollectionCreation;
using ApiSite = BRAREREN.MatchPoint.Metadata.Core.Api.Payloads.ApiSite;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.ApiActions.Metadata;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Config.Core;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    [Guid(ClassId)]
    [IisWebServiceApplicationBackupBehavior]
    [ServiceBehavior(
#if DEBUG  
        IncludeExceptionDetailInFaults = true, 
#endif
#if PROD
        IncludeExceptionDetailInFaults = false, 
#endif
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ApiServiceApplication : SPIisWebServiceApplication, IApiService, IDisposable
    {
        public const string EditFormUrl = "/_admin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/EditForm.aspx";
        public const string HttpEndpointName = "http";
        public const string HttpsEndpointName = "https";
        public const string SecureAddress = "secure";
        public const string ClassId = "12EF7193-F45A-4D57-A348-933EB3F0107B";
        private const SPIisWebServiceApplicationRights fullAccessRights = (SPIisWebServiceApplicationRights)ulong.MaxValue;
        private const SPIisWebServiceApplicationRights readAccessRights = (SPIisWebServiceApplicationRights)72057594037927936UL; // 2^56
        private const SPIisWebServiceApplicationRights anonymousPermissionMask = (SPIisWebServiceApplicationRights)72057594037927936UL;

        [Persisted]
        public ApiServiceDatabase Database;
        [Persisted]
        public bool AnonymousAccessEnabled;
        [Persisted]
        public AuthenticationConfig AuthenticationConfig;
        [Persisted]
        public LicenseInformation LicenseInformation;
        [Persisted]
        public List<string> Administrators = new List<string>();


        private MatchPointLicense _license = null;

        private IWebHookSubscriber RevisionsWebHookSubscriber => new WebHookSubscriber(
            new OnPremWebHookStrategy(AuthenticationConfig),
            new RevisionsWebHookCallbackUrlProvider(new OnPremWebHookCallbackBaseUrlProvider()));

        private IWebHookSubscriber PublishingWebHookSubscriber => new WebHookSubscriber(
            new OnPremWebHookStrategy(AuthenticationConfig),
            new PublishingWebHookCallbackUrlProvider(new OnPremWebHookCallbackBaseUrlProvider()));

        private MatchPointLicense License
        {
            get
            {
                if (_license == null && LicenseInformation != null)
                {
                    _license = new MatchPointLicense(
                        LicenseInformation.LicenseKey,
                        LicenseInformation.LicenseHolder,
                        Service.Farm.Id.ToString());
                }

                return _license;
            }
        }

        private IPrincipal CurrentPrincipal => Thread.CurrentPrincipal;

        private string UserName => CurrentPrincipal.Identity.Name;

        private string TenantId => Service.Farm.Id.ToString();

        protected override string DefaultEndpointName => ApiServiceApplication.HttpEndpointName;

        public override Version ApplicationVersion => new Version(1, 0);

        public override string TypeName => "MatchPoint Api Service Application";

        protected override string VirtualPath => "ApiService.svc";

        protected override string InstallPath => SPUtility.GetVersionedGenericSetupPath(
            @"WebServices\BRAREREN.MatchPoint.SharePoint.Api.ServiceApp",
            SPUtility.ContextCompatibilityLevel);

        public override Guid ApplicationClassId => new Guid(ClassId);

        public override Microsoft.SharePoint.Administration.SPAdministrationLink PropertiesLink =>
            new SPAdministrationLink(EditFormUrl + "?ID=" + HttpUtility.UrlEncode(Id.ToString()));

        protected override SPNamedIisWebServiceApplicationRights[] AccessRights =>
            new[]
            {
                new SPNamedIisWebServiceApplicationRights("Full Access", fullAccessRights),
                new SPNamedIisWebServiceApplicationRights("Read Access", readAccessRights)
            };

        private ISecurityGroupHandler SecurityGroupHandler => new OnPremSecurityGroupHandler((IClaimsIdentity)CurrentPrincipal.Identity);
        private IRoleService RoleService => new OnPremRoleService(CurrentPrincipal, Administrators, SecurityGroupHandler);

        public ApiServiceApplication()
        {
        }

        public ApiServiceApplication(
            string name, ApiService service, SPIisWebServiceApplicationPool applicationPool, ApiServiceDatabase database)
            : base(name, service, applicationPool)
        {
            Database = database;
        }

        public override void Provision()
        {
            Logger.Trace(Logger.Category.Server, "ServiceApplication.Provision: Name: {0}", Name);
            Database.Provision();
            base.Provision();
        }

        public override void Unprovision(bool deleteData)
        {
            Logger.Trace(Logger.Category.Server, "ServiceApplication.Unprovision: Name: {0}; deleteData: {1}", Name, deleteData);
            TimerJobUtility.DeleteJobsByPrefixes(new[]
            {
                "BRAREREN.MatchPoint.Provisioning-",
                "BRAREREN.MatchPoint.Metadata-",
                "BRAREREN.MatchPoint.Provisioning-"
            });
            base.Unprovision(deleteData);
            
            if (deleteData)
                Database.Unprovision();
        }

        public override void Delete()
        {
            Logger.Trace(Logger.Category.Server, "ServiceApplication.Delete: Name: {0}", Name);
            base.Delete();
            Database.Delete();
        }

        protected override void OnProcessIdentityChanged(SecurityIdentifier processSecurityIdentifier)
        {
            base.OnProcessIdentityChanged(processSecurityIdentifier);
            Database.GrantApplicationPoolAccess(processSecurityIdentifier);
        }

        private string ExecuteAction<T>(
            Func<DbContextFactory, IApiAction<T>> createAction,
            bool allowAnonymous = false,
            bool returnRawValue = false )
        {
            using (var factory = new DbContextFactory(Database.DatabaseConnectionString, TenantId))
            {
                var action = createAction(factory);

                var monitoringScopeName = $"MatchPoint API: {action.ActionName}";

                using (new SPMonitoredScope(monitoringScopeName, TraceSeverity.High))
                {
                    try
                    {
                        var requestedRights = readAccessRights;

                        if (!allowAnonymous)
                        {
                            if (AnonymousAccessEnabled && !CurrentPrincipal.Identity.IsAuthenticated)
                            {
                                if ((requestedRights & anonymousPermissionMask) != requestedRights)
                                    throw new SecurityException(
                                        $"Anonymous {requestedRights} access denied.");
                            }
                            else
                                DemandAccess(requestedRights);
                        }

                        this.EnsureValidLicense(action.RequiredLicense);

                        object apiResult = action.Execute();
                        if ( returnRawValue )
                        {
                            return Convert.ToString(apiResult);
                        }

                        if (apiResult is string)
                            apiResult = new { Data = apiResult };

                        return SerializeObject(apiResult);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, monitoringScopeName);

                        var aex = ex as AggregateException;
                        if (aex != null && (aex.InnerExceptions.Count == 1))
                            throw aex.InnerExceptions[0];

                        throw;
                    }
                }
            }
        }

        string IApiService.Ping()
        {
            Logger.Info(Logger.Category.Server, "Calling ping on '" + Name + "'");
            return ExecuteAction<string>(
                dbContextFactory => new PingAction(Logger.Current, this));
        }

        string IApiService.EnsureTenant()
        {
            return ExecuteAction(
                dbContextFactory => new EnsureTenantAction(
                    Logger.Current,
                    dbContextFactory.ConfigDb,
                    TenantId,
                    UserName));
        }

        string IApiService.GetConfig(string key, string token, string userConfigToken)
        {
            return ExecuteAction(
                dbContextFactory => new GetHubConfigAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.ConfigDb,
                    TenantId,
                    CurrentPrincipal,
                    key,
                    token,
                    userConfigToken));
        }
        string IApiService.GetVersions(string key)
        {
            return ExecuteAction(
                dbContextFactory => new GetHubConfigVersionsAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.ConfigDb,
                    TenantId,
                    CurrentPrincipal,
                    key));
        }
        string IApiService.AddOrUpdateHubConfig(string key, string version, string json, string token)
        {
            return ExecuteAction(
                dbContextFactory => new AddOrUpdateHubConfigAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.ConfigDb,
                    TenantId,
                    CurrentPrincipal,
                    key,
                    version,
                    json,
                    token));
        }
        string IApiService.AddOrUpdateUserConfig(string version, string json, string token)
        {
            return ExecuteAction(
                dbContextFactory => new AddOrUpdateUserConfigAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.ConfigDb,
                    TenantId,
                    CurrentPrincipal,
                    UserName,
                    version,
                    json,
                    token)
            );
        }

        string IApiService.AddOrUpdateWorkspaceConfig(string typeKey, string json)
        {
            return ExecuteAction(
                dbContextFactory => new AddOrUpdateWorkspaceConfigAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    CurrentPrincipal,
                    SecurityGroupHandler,
                    typeKey,
                    json,
                    true));
        }
        string IApiService.DeleteWorkspaceConfig(string typeKey)
        {
            return ExecuteAction(
                dbContextFactory => new DeleteWorkspaceConfigAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    typeKey,
                    true));
        }
        string IApiService.GetWorkspaceRoles()
        {
            return ExecuteAction(
                dbContextFactory => new GetWorkspaceRolesAction(
                    Logger.Current,
                    RoleService));
        }
        string IApiService.GetUICapabilities()
        {
            return ExecuteAction(
                dbContextFactory => new GetUICapabilitiesAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    true));
        }
        string IApiService.SearchWorkspaceConfigs(string mode, string orderBy, int take, int skip, int lcid, string direction, string query)
        {
            OrderByKey orderByKey;
            SortDirection sortDirection;
            FetchMode fetchMode;
            Enum.TryParse(orderBy, out orderByKey);
            Enum.TryParse(mode, out fetchMode);
            Enum.TryParse(direction, out sortDirection);

            return ExecuteAction(
                dbContextFactory => new SearchWorkspaceConfigsAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    true,
                    skip: skip,
                    take: take,
                    lcid: lcid,
                    query: query,
                    orderBy: string.IsNullOrEmpty(orderBy) ? (OrderByKey?)null : orderByKey,
				    sortDirection: string.IsNullOrEmpty(direction) ? (SortDirection?)null : sortDirection,
                    fetchMode: string.IsNullOrEmpty(mode) ? (FetchMode?)null : fetchMode));
        }

        string IApiService.AddOrUpdateRoleAssignments(string typeKey, string json)
        {
            return ExecuteAction(
                dbContextFactory => new AddOrUpdateRoleAssignmentsAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    CurrentPrincipal,
                    SecurityGroupHandler,
                    typeKey,
                    json,
                    true));
        }

        string IApiService.GetWorkspaceConfig(string typeKey)
        {
            return ExecuteAction(
                dbContextFactory => new GetWorkspaceConfigsAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    true,
                    typeKey));
        }

        string IApiService.GetWorkspaceStatus(string targetWebUrl, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new GetWorkspaceStatusAction(
                    Logger.Current,
                    RoleService,
                    CurrentPrincipal,
                    dbContextFactory.WorkspaceDb,
                    targetWebUrl,
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    headers,
                    true));
        }

        string IApiService.GetWorkspace(string targetWebUrl)
        {
            return ExecuteAction(
                dbContextFactory => new GetWorkspaceAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    targetWebUrl,
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    true));
        }

        string IApiService.GetWorkspaceFieldValues(string targetWebUrl)
        {
            return ExecuteAction(
                dbContextFactory => new GetWorkspaceFieldValuesAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    targetWebUrl,
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    true));
        }

        string IApiService.CreateOrUpdateWorkspace(string targetWebUrl, string json, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new CreateOrUpdateWorkspaceAction(
                    Logger.Current,
                    RoleService,
                    Database.DatabaseConnectionString,
                    dbContextFactory.WorkspaceDb,
                    targetWebUrl,
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    json,
                    headers,
                    CurrentPrincipal,
                    new SharePointMailService(
                        null,
                        this.AuthenticationConfig, null),
                    true));
        }        

        string IApiService.DeleteWorkspace(string targetWebUrl, int lcid, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new DeleteWorkspaceAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    targetWebUrl,
                    lcid,
                    headers,
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    true,
                    CurrentPrincipal));
        }

        string IApiService.ApproveWorkspace(string shortGuid, string payload, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new WorkspaceRequestReviewAction(                    
                    Logger.Current,
                    RoleService,
                    Database.DatabaseConnectionString,
                    dbContextFactory.WorkspaceDb,                    
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    headers,
                    CurrentPrincipal,
                    GuidUtil.FromShortString(shortGuid),                    
                    ApprovalState.Approved,
                    payload,
                    new SharePointMailService(
                        null,
                        this.AuthenticationConfig, null),
                    true
                    )
                );
        }

        string IApiService.RejectWorkspace(string shortGuid, string payload, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new WorkspaceRequestReviewAction(                    
                    Logger.Current,
                    RoleService,
                    Database.DatabaseConnectionString,
                    dbContextFactory.WorkspaceDb,                    
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    headers,
                    CurrentPrincipal,
                    GuidUtil.FromShortString(shortGuid),                    
                    ApprovalState.Rejected,
                    payload,
                    new SharePointMailService(
                        null,
                        this.AuthenticationConfig, null),
                    true
                    )
                );
        }

        string IApiService.RequestWorkspace(string targetWebUrl, string payload, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new RequestWorkspaceAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    targetWebUrl,
                    this.AuthenticationConfig,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    payload,
                    new SharePointMailService(
                        null,
                        this.AuthenticationConfig, null),
                    true
                    )
                );
        }

        string IApiService.GetMyRequests(int lcid)
        {
            return ExecuteAction(
                dbContextFactory => new GetMyRequestsAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    lcid,
                    true)
                );
        }

        string IApiService.GetPendingRequests(int lcid)
        {
            return ExecuteAction(
                dbContextFactory => new GetApproverRequestsAction(
                    Logger.Current,
                    RoleService,
                    dbContextFactory.WorkspaceDb,
                    SecurityGroupHandler,
                    CurrentPrincipal,
                    lcid,
                    true)
                );
        }

        string IApiService.Provision(string targetWebUrl, string templateWebUrl, string templateContainer, string templateName)
        {
            return ExecuteAction(
                dbContextFactory => new ProvisionSiteAction(
                    Logger.Current,
                    dbContextFactory.ProvisioningDb,
                    this.AuthenticationConfig,
                    UserName,
                    targetWebUrl,
                    templateWebUrl,
                    templateContainer,
                    templateName));
        }

        string IApiService.GetProvisioningState(string workspaceUrl)
        {
            return ExecuteAction(
                dbContextFactory => new GetProvisioningStateAction(
                    Logger.Current,
                    dbContextFactory.ProvisioningDb,
                    workspaceUrl));
        }

        string IApiService.GetGovernanceSubscription()
        {
            try
            {
                EnsureValidLicense(LicenseFeature.Publishing);
            }
            catch (Exception ex)
            {
                throw new LicenseNotFoundException(ex.Message);
            }

            using (var dbContextFactory = new DbContextFactory(Database.DatabaseConnectionString, TenantId))
            {
                var tenant = dbContextFactory.GovernanceDb.Value.Tenant;
                var subscription = new ApiSubscription
                {
                    Features = tenant.Features,
                    TenantId = tenant.TenantId,
                    SubscriptionManager = tenant.SubscriptionManager,
                    ValidUntil = tenant.ValidUntil,
                    SubscriptionType = tenant.SubscriptionType
                };
                
                return SerializeObject(subscription);
            }
        }

        string IApiService.DoesSiteExist(string siteUrl)
        {
            return ExecuteAction(
                dbContextFactory => new DoesSiteExistAction(
                    Logger.Current,
                    this.AuthenticationConfig,
                    siteUrl));
        }

        string IApiService.GetMetadataConfigs()
        {
            return ExecuteAction(
                dbContextFactory => new GetMetadataConfigsAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig));
        }

        string IApiService.GetMetadataConfigForSite(string siteUrl)
        {
            return ExecuteAction(
                dbContextFactory => new GetMetadataConfigForSiteAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    siteUrl)
            );
        }

        string IApiService.AddMetadataConfig(string json)
        {
            return ExecuteAction(
                dbContextFactory => new AddMetadataConfigAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    json)
            );
        }
        string IApiService.UpdateMetadataConfig(string key, string json)
        {
            return ExecuteAction(
                    dbContextFactory => new UpdateMetadataConfigAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    key,
                    json)
            );
        }

        string IApiService.GetUrlAssignments(string key, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new GetUrlAssignmentsAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    key)
            );
        }
        string IApiService.AddUrlAssignment(string key, string json, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new AddUrlAssignmentAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    key,
                    json)
            );
        }
        string IApiService.DeleteUrlAssignment(string key, string json, System.Net.WebHeaderCollection headers)
        {
            return ExecuteAction(
                dbContextFactory => new DeleteUrlAssignmentAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    key,
                    json)
            );
        }
        string IApiService.GetSites()
        {
            return ExecuteAction(
                dbContextFactory => new GetSitesAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig)
            );
        }
        string IApiService.GetResources(string url)
        {
            return ExecuteAction(
                dbContextFactory => new GetResourcesAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    url)
            );
        }

        public string UpdateWebHookSubscription(string url)
        {
            return ExecuteAction(
                dbContextFactory => new UpdateWebHookSubscriptionAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    url)
            );
        }
        public string DeleteWebHookSubscription(string url)
        {
            return ExecuteAction(
                dbContextFactory => new DeleteWebHookSubscriptionAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    url)
            );
        }

        string IApiService.GetMetadataJobs(
            string siteUrl)
        {
            return ExecuteAction(
                dbContextFactory => new GetJobsAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    siteUrl)
            );
        }

        string IApiService.GetMetadataJobResult(
            string id)
        {
            return ExecuteAction(
                dbContextFactory => new GetJobResultAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    Convert.ToInt32(id))
            );
        }

        string IApiService.RunMetadataJobNow(
            bool isDryRun,
            String url,
            String jobMode)
        {
            return ExecuteAction(
                dbContextFactory => new RunMetadataJobNowAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    isDryRun,
                    url,
                    jobMode)
            );
        }

        string IApiService.MetadataWebHookCallback(string validationToken, string json)
        {
            return ExecuteAction(
                dbContextFactory => new MetadataWebHookCallbackAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value.ConnectionString,
                    this.AuthenticationConfig,
                    validationToken,
                    json),
                allowAnonymous: true,
                returnRawValue: true);
        }

        public string GetMetadataMaintenanceJobs()
        {
            return ExecuteAction(
                dbContextFactory => new GetMaintenanceJobsAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig)
            );
        }

        public string GetMetadataMaintenanceJobResult(
            string id)
        {
            return ExecuteAction(
                dbContextFactory => new GetMaintenanceJobResultAction(
                    Logger.Current,
                    dbContextFactory.MetadataDb.Value,
                    this.AuthenticationConfig,
                    Convert.ToInt32(id))
            );
        }

        public string GetPublishingResource(
            string webUrl,
            string listId)
        {
            return ExecuteAction(
                dbContextFactory => new GetPublishingResourceAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    dbContextFactory.GovernanceDb.Value,
                    dbContextFactory.GovernanceDb.Value.PublishingResources,
                    webUrl,
                    listId));
        }
        public string SyncPublishingItems(
            string webUrl,
            string listId)
        {
            return ExecuteAction(
                dbContextFactory => new SyncPublishingItemsAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    dbContextFactory.GovernanceDb.Value,
                    dbContextFactory.GovernanceDb.Value.PublishingResources,
                    (governanceDb, resource, list, isDev, logger) => PublishingHelper.SyncItems(governanceDb, resource, list, isDev, null, logger),
                    webUrl,
                    listId,
                    new EnvSettings()
                ));
        }
        public string DisablePublishing(
            string webUrl,
            string listId)
        {
            return ExecuteAction(
                dbContextFactory => new DisablePublishingResourceAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    dbContextFactory.GovernanceDb.Value,
                    dbContextFactory.GovernanceDb.Value.PublishingResources,
                    PublishingWebHookSubscriber,
                    webUrl,
                    listId)
                );
        }
        public string EnablePublishing(
            string webUrl,
            string listId)
        {
            return ExecuteAction(
                dbContextFactory => new EnablePublishingAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    new SharePointHelper(AuthenticationConfig),
                    dbContextFactory.GovernanceDb.Value,
                    PublishingWebHookSubscriber,
                    webUrl,
                    listId)
                );
        }
        public string PublishingWebHookCallback(string validationToken, string requestBody)
        {
            return ExecuteAction(
                dbContextFactory => new WebHookCallbackAction<PublishingItem, PublishingResource>(
                    Logger.Current,
                    dbContextFactory.GovernanceDb.Value.GetDbContext(),
                    new OnPremClientContextFactoryFactory(this.AuthenticationConfig),
                    validationToken,
                    requestBody,
                    dbContextFactory.GovernanceDb.Value.GetDbContext().PublishingResources,
                    PublishingHelper.SyncItem,
                    this.Service.Farm.Id),
                returnRawValue: true,
                allowAnonymous: true);
        }

        public string RevisionsWebHookCallback(string validationToken, string requestBody)
        {
            return ExecuteAction(
                dbContextFactory => new WebHookCallbackAction<RevisionsItem, RevisionsResource>(
                    Logger.Current,
                    dbContextFactory.GovernanceDb.Value.GetDbContext(),
                    new OnPremClientContextFactoryFactory(this.AuthenticationConfig),
                    validationToken,
                    requestBody,
                    dbContextFactory.GovernanceDb.Value.GetDbContext().RevisionsResources,
                    (db, resource, spItem, spItemId, changes) => RevisionsHelper.SyncItem(db, resource, spItem, spItemId, changes, false, true),
                    this.Service.Farm.Id),
                returnRawValue: true,
                allowAnonymous: true);
        }

        public string GetRevisionsResource(
            string webUrl,
            string listId)
        {
            return ExecuteAction(
                dbContextFactory => new GetRevisionsResourceAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    dbContextFactory.GovernanceDb.Value,
                    dbContextFactory.GovernanceDb.Value.RevisionResources,
                    webUrl,
                    listId));
        }
        public string SyncRevisionsItems(
            string webUrl,
            string listId)
        {
            return ExecuteAction(
                dbContextFactory => new SyncRevisionsItemsAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    dbContextFactory.GovernanceDb.Value,
                    dbContextFactory.GovernanceDb.Value.RevisionResources,
                    RevisionsHelper.SyncItems,
                    webUrl,
                    listId,
                    new EnvSettings()
                ));
        }
        public string DisableRevisions(
            string webUrl,
            string listId)
        {
            return ExecuteAction(
                dbContextFactory => new DisableRevisionsResourceAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    dbContextFactory.GovernanceDb.Value,
                    dbContextFactory.GovernanceDb.Value.RevisionResources,
                    RevisionsWebHookSubscriber,
                    webUrl,
                    listId)
                );
        }
        public string EnableRevisions(
            string webUrl,
            string listId,
            int interval)
        {
            return ExecuteAction(
                dbContextFactory => new EnableRevisionsAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    new SharePointHelper(AuthenticationConfig),
                    dbContextFactory.GovernanceDb.Value,
                    RevisionsWebHookSubscriber,
                    webUrl,
                    listId,
                    interval == 0 ? RevisionsHelper.DefaultIntervalInDays : interval,
                    new EnvSettings())
                );
        }

        public string UpdateRevisionsItem(
            string webUrl,
            string listId,
            string requestBody)
        {
            return ExecuteAction(
                dbContextFactory => new UpdateRevisionsItemAction(
                    Logger.Current,
                    RoleService,
                    this.AuthenticationConfig,
                    dbContextFactory.GovernanceDb.Value,
                    webUrl,
                    listId,
                    JsonConvert.DeserializeObject<RevisionItemChanges>(requestBody),
                    UserName,
                    new EnvSettings())
                );
        }

        public string GetNotifications(string webUrl)
        {
            return ExecuteAction(
                dbContextFactory => new GetListNotificationsForUrlAction(
                    Logger.Current,
                    dbContextFactory.GovernanceDb.Value,
                    this.AuthenticationConfig,
                    new SharePointHelper(AuthenticationConfig),
                    UserName,
                    webUrl)
                );
        }

        string IApiService.GetMetadataRoles()
        {
            return ExecuteAction(
                dbContextFactory => new GetMetadataRolesAction(
                    Logger.Current,
                    RoleService));
        }

        void IDisposable.Dispose()
        {
        }

        private void EnsureValidLicense(LicenseFeature requestedFeature)
        {
            if ( requestedFeature == LicenseFeature.None )
            {
                return;
            }
            if (License != null && License.IsValid && License.Features.Any(f => f == requestedFeature))
                return;

            var expiryDate = License != null ? License.ExpiryDate.ToShortDateString() : "No valid license information.";
            var features = License != null ? string.Join(", ", License.Features) : "No valid license information";

            string message = string.Format(
                "You don't have a valid MatchPoint License to perform this operation. License Expiry date: {0}. License features: {1}. Requested feature: {2}.",
                expiryDate, features, requestedFeature);

            Logger.Error(Logger.Category.Server, message);

            throw new InvalidLicenseException(message);
        }

        private void LogError(Exception ex, string prefix)
        {
            if (ex == null)
                return;

            var aex = ex as AggregateException;
            if (aex != null)
            {
                foreach (Exception inner in aex.InnerExceptions)
                {
                    LogError(inner, "AggregateException");
                }
            }

            var msg = ex.Message;
            if (ex.InnerException != null)
                msg += "(inner exception: '" + ex.InnerException.Message + "')";

            Logger.Error(
                Logger.Category.Server,
                "{0}: '{1}': {2}",
                prefix,
                msg,
                ex.StackTrace);
        }

        private static string SerializeObject(object obj)
        {
            if (obj == null)
                return null;

            var converters = new List<JsonConverter>
            {
                new HubResultJsonConverter(),
                new ConfigResultJsonConverter(),
                new ConfigJsonConverter()
            };
            return BRAREREN.MatchPoint.Common.Serializers.Serializer.SerializeObject(obj, converters);
            
        }
    }
}
