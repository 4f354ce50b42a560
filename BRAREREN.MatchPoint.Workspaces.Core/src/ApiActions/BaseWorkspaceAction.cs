/*
 * Abstract base for database-backed workspace actions that also carry the URL of one workspace and
 * a client context factory for subclasses. User name, role checks, license and database access all
 * come from BaseWorkspaceDbAction.
 */
using System;
using System.Security.Principal;
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Roles;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Workspaces.Core.ApiActions
{
    public abstract class BaseWorkspaceAction<T> : BaseWorkspaceDbAction<T>
    {
        protected string WorkspaceUrl;
        protected readonly IClientContextFactory ClientContextFactory;
        protected BaseWorkspaceAction(ILogger logger, Lazy<TenantScopedWorkspacesDb> lazyDb, string workspaceUrl, IClientContextFactory clientContextFactory, ISecurityGroupHandler securityGroupHandler, IRoleService roleService, IPrincipal currentPrincipal, bool isOnPrem) : base(logger, lazyDb, securityGroupHandler, roleService, currentPrincipal, isOnPrem)
        {
            WorkspaceUrl = workspaceUrl;
            ClientContextFactory = clientContextFactory;
        }
    }
}
