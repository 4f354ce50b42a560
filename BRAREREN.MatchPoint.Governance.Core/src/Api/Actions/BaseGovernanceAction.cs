/*
 * Shared base for governance API actions. It requires the governance add-on license, keeps the
 * database, the client context factory, the web URL and the list ID for subclasses, and treats
 * users in the "GovernanceAdmin" role as global admins. HasPermissions returns true for every
 * caller, and each subclass must supply its own EnsurePreChecks.
 */
using BRAREREN.MatchPoint.Common.ApiActions;
using BRAREREN.MatchPoint.Common.Context;
using Microsoft.Extensions.Logging;
using BRAREREN.MatchPoint.Common.Roles;
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.License.Core;

namespace BRAREREN.MatchPoint.Governance.Core.Api.Actions;

public abstract class BaseGovernanceAction<T> : BaseApiAction<T>
{
    protected readonly TenantScopedGovernanceDb Db;
    protected readonly IClientContextFactory ClientContextFactory;

    protected readonly string WebUrl;
    protected readonly string ListId;

    protected readonly IRoleService RoleService;

    public override LicenseFeature RequiredLicense => LicenseFeature.AddOnGovernance;

    protected BaseGovernanceAction(ILogger logger, IRoleService roleService, IClientContextFactory clientContextFactory, TenantScopedGovernanceDb db, string webUrl, string listId) : base(logger)
    {
        this.RoleService = roleService;
        this.ClientContextFactory = clientContextFactory;
        this.Db = db;
        this.WebUrl = webUrl;
        this.ListId = listId;
    }

    protected override bool IsGlobalAdmin()
    {
        return RoleService.IsUserInRole("GovernanceAdmin");
    }

    protected override bool HasPermissions()
    {
        return true;
    }

    protected abstract override void EnsurePreChecks();
}
