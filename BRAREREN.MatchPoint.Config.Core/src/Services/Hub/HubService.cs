/*
 * Answers hub and user config requests with only what the caller's change token shows to be out of
 * date. Each public method splits the incoming composite token through TokenManager and hands only
 * its config part to ConfigStoreService. It then compares the store's changed flag and the token's
 * roles, UPN and tenant stamp against the current user to build ChangeTrigger flags. With no flag
 * set the result is null; otherwise a fresh token encoding the current values goes back, so the
 * next call can be compared against it.
 */
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Common.User;
using BRAREREN.MatchPoint.Config.Core.Services.ConfigStore;
using BRAREREN.MatchPoint.Config.Core.Services.Intercom;
using BRAREREN.MatchPoint.Config.Core.Token;

namespace BRAREREN.MatchPoint.Config.Core.Services.Hub;

public class HubService
{
    private readonly ConfigStoreService configStoreService;
    private readonly IIntercomService intercomService;
    private readonly IRoleService roleService;
    private readonly IIdentityUserInformationService identityInformationService;
    private readonly IPrincipal user;

    public HubService(ConfigStoreService configStoreService, IRoleService roleService, IIdentityUserInformationService identityInformationService, IPrincipal user, IIntercomService intercomService)
    {
        this.configStoreService = configStoreService;
        this.roleService = roleService;
        this.identityInformationService = identityInformationService;
        this.user = user;
        this.intercomService = intercomService;
    }

    /// <summary>
    /// Each config is checked against its own token, and the user config may be absent. A changed
    /// user config also marks the hub as changed, so the hub result is not dropped as unchanged
    /// while the user part has news.
    /// </summary>
    public async Task<HubResult> GetHub(string key, string userId, string changeToken = null, string userConfigChangeToken = null) =>
        await ExecuteConfigStoreHubAction(changeToken, userConfigChangeToken, async (configToken, userConfigToken) =>
        {
            var hubConfig = await configStoreService.GetConfig(key, configToken);
            var userConfig = await configStoreService.TryGetUserConfig(userId, userConfigToken);

            if (userConfig != null)
            {
                hubConfig.UserConfig = userConfig;
                hubConfig.IsChanged |= userConfig.IsChanged;
            }

            return hubConfig;
        });

    public async Task<IEnumerable<Core.Database.Models.Config>> GetHubVersions(string key) => await configStoreService.GetConfigVersions(key);

    /// <summary>
    /// No user token is passed, so any user config on the returned result is compared against an
    /// empty token.
    /// </summary>
    public async Task<HubResult> AddOrUpdateHubConfig(string key, string version, string configJson, string changeToken = null) =>
        await ExecuteConfigStoreHubAction(changeToken, null, async (configToken, _) => await configStoreService.AddConfig(key, version, configJson, configToken));

    public async Task<ConfigurationResult> AddOrUpdateUserConfig(string userId, string version, string configJson, string userChangeToken = null) => await
        ExecuteConfigStoreAction(userChangeToken, async (configToken) => await configStoreService.AddOrUpdateUserConfig(userId, version, configJson, configToken));

    /// <summary>
    /// A null token splits into a null config token, null UPN and tenant, and an empty role set, so
    /// every non-empty current value counts as changed.
    /// </summary>
    private async Task<HubResult> ExecuteConfigStoreHubAction(string changeToken, string userChangeToken, Func<string, string, Task<ConfigResult>> configFunc)
    {
        var tokenResult = TokenManager.SplitToken(changeToken);
        var userTokenResult = TokenManager.SplitToken(userChangeToken);

        var configResult = await configFunc(tokenResult.ConfigToken, userTokenResult.ConfigToken);

        return await TransformHubConfig(configResult, tokenResult, userTokenResult);
    }

    private async Task<ConfigurationResult> ExecuteConfigStoreAction(string changeToken, Func<string, Task<ConfigResult>> configFunc)
    {
        var tokenResult = TokenManager.SplitToken(changeToken);
        var configResult = await configFunc(tokenResult.ConfigToken);
        return await TransformConfig(configResult, tokenResult);
    }

    /// <summary>
    /// Returns null when no trigger fires. Config and its Tenant are dereferenced, so the store
    /// result must carry both.
    /// </summary>
    private async Task<HubResult> TransformHubConfig(ConfigResult configResult, TokenResult tokenResult, TokenResult userTokenResult)
    {
        var roles = roleService.GetRoles();
        var userInformation = identityInformationService.GetPersonalUserInformation(user);

        var triggers = GetChangeTriggers(configResult, tokenResult, roles, userInformation);

        if (triggers == ChangeTrigger.None)
        {
            return null;
        }

        // The new token stacks the stored ChangeToken, the tenant's Modified ticks, the current
        // roles and the UPN. Passing it back unchanged splits into matching values and yields no
        // triggers. The user config is checked against its own token and comes back null when it
        // has nothing new.
        return new HubResult
        {
            SubscriptionManager = configResult.Config.Tenant.SubscriptionManager,
            LicenseInformation = configResult.Config.Tenant,
            VersionNumber = configResult.Config.VersionNumber,
            Created = configResult.Config.Created,
            Key = configResult.Config.Key,
            ChangeToken = TokenManager.CreateToken(configResult.Config.ChangeToken, configResult.Config.Tenant.Modified?.Ticks.ToString(), roles, userInformation.Upn),
            ChangeTriggers = triggers,
            Config = configResult.Config.Value,
            UserInformation = new UserInformation(userInformation) { Roles = roles, IntercomHash = intercomService.GetHash(userInformation.Upn) },
            UserConfig = configResult.UserConfig == null ? null : await TransformConfig(configResult.UserConfig, userTokenResult)
        };
    }

    /// <summary>
    /// Runs the same comparison as TransformHubConfig but returns no tenant, user information or
    /// nested user config; the tenant stamp still goes into the token.
    /// </summary>
    private async Task<ConfigurationResult> TransformConfig(ConfigResult configResult, TokenResult tokenResult)
    {
        var roles = roleService.GetRoles();
        var userInformation = identityInformationService.GetPersonalUserInformation(user);

        var triggers = GetChangeTriggers(configResult, tokenResult, roles, userInformation);

        if (triggers == ChangeTrigger.None)
        {
            return null;
        }

        return new ConfigurationResult
        {
            VersionNumber = configResult.Config.VersionNumber,
            Created = configResult.Config.Created,
            Key = configResult.Config.Key,
            ChangeToken = TokenManager.CreateToken(configResult.Config.ChangeToken, configResult.Config.Tenant.Modified?.Ticks.ToString(), roles, userInformation.Upn),
            ChangeTriggers = triggers,
            Config = configResult.Config.Value
        };
    }

    /// <summary>
    /// Four independent checks, any number of which can fire. Example: with no incoming token a
    /// user with roles and a UPN gets Roles | Upn | Tenant (when Modified is set), even if the
    /// config is unchanged.
    /// </summary>
    private static ChangeTrigger GetChangeTriggers(ConfigResult configResult, TokenResult tokenResult, HashSet<string> roles, IdentityUserInformation userInformation)
    {
        var triggers = ChangeTrigger.None;

        if (configResult.IsChanged)
        {
            triggers |= ChangeTrigger.Config;
        }

        // SetEquals ignores order and duplicates, so the same roles in another order count as
        // unchanged.
        if (!roles.SetEquals(tokenResult.RoleNames))
        {
            triggers |= ChangeTrigger.Roles;
        }

        if (tokenResult.Upn != userInformation.Upn)
        {
            triggers |= ChangeTrigger.Upn;
        }

        // When the tenant has no Modified value and the token had no tenant part, both sides are
        // null and nothing fires.
        if (tokenResult.TenantToken != configResult.Config.Tenant.Modified?.Ticks.ToString())
        {
            triggers |= ChangeTrigger.Tenant;
        }

        return triggers;
    }
}
