/*
 * Tenant-scoped access to the workspace database. The constructor hands the context and tenant id
 * to the base class and wraps each entity set of WorkspacesDbContext with that base class's
 * CreateEntityWrapper. Callers use the public wrapper fields, while code in this assembly can
 * reach the raw context through GetDbContext.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Workspaces.Core.Counters;
using BRAREREN.MatchPoint.Workspaces.Core.Models;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public class TenantScopedWorkspacesDb :BaseTenantScopedDb<WorkspacesDbContext>
    {
        /// <summary>
        /// Gives the unwrapped context, for work the wrappers do not cover, such as saving changes.
        /// </summary>
        internal WorkspacesDbContext GetDbContext() => DbContext;

        public readonly ITenantScopedEntityWrapper<WorkspaceJob> WorkspaceJobs;
        public readonly ITenantScopedEntityWrapper<WorkspaceTypeConfig> WorkspaceTypeConfigs;
        public readonly ITenantScopedEntityWrapper<Assignment> Assignments;
        public readonly ITenantScopedEntityWrapper<Identity> Identities;
        public readonly ITenantScopedEntityWrapper<Role> Roles;
        public readonly ITenantScopedEntityWrapper<Counter> Counters;
        public readonly ITenantScopedEntityWrapper<WorkspaceRequest> WorkspaceRequests;

        public TenantScopedWorkspacesDb(WorkspacesDbContext dbContext,string tenantId) : base(dbContext,tenantId)
        {
            // Every wrapper is built from the same dbContext that is passed to the base
            // constructor, so all of them share one context.
            Assignments = this.CreateEntityWrapper(dbContext.Assignments);
            Identities = this.CreateEntityWrapper(dbContext.Identities);
            Roles = this.CreateEntityWrapper(dbContext.Roles);
            WorkspaceJobs = this.CreateEntityWrapper(dbContext.WorkspaceJobs);
            WorkspaceTypeConfigs = this.CreateEntityWrapper(dbContext.WorkspaceTypeConfigs);
            this.Counters = this.CreateEntityWrapper(dbContext.Counters);
            WorkspaceRequests = this.CreateEntityWrapper(dbContext.WorkspaceRequests);
        }
    }
}
