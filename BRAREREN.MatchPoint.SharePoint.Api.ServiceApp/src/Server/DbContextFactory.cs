/*
 * Hands out database contexts and tenant-scoped wrappers that share one connection string and
 * tenant id. Each one is created only on first use. Each public Lazy exposes either a raw context
 * (ConfigDb) or a tenant-scoped wrapper, and reading a wrapper first forces its private raw
 * context. Dispose then releases only the contexts that were actually created, so areas that were
 * never read are skipped.
 */
using BRAREREN.MatchPoint.Governance.Core.Database;
using BRAREREN.MatchPoint.Config.Core.Database;
using BRAREREN.MatchPoint.Provisioning.Core;
using System;
using BRAREREN.MatchPoint.Config.Core;
using Microsoft.EntityFrameworkCore;
using BRAREREN.MatchPoint.Governance.Core;
using BRAREREN.MatchPoint.Metadata.Core.Database;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    using BRAREREN.MatchPoint.Common.Database;
    using BRAREREN.MatchPoint.Workspaces.Core;
    using Microsoft.Extensions.Logging;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;

    public class DbContextFactory : IDisposable
    {
        /// <summary>
        /// ConfigDb is the only raw context exposed publicly. It is built through Entity Framework
        /// Core options with the SQLite provider, while the other contexts take the connection
        /// string directly.
        /// </summary>
        public readonly Lazy<ConfigStoreDbContext> ConfigDb;

        // Fields
        private readonly Lazy<BRAREREN.MatchPoint.Provisioning.Core.ProvisioningDbContext> provisioningDbContext;

        public readonly Lazy<TenantScopedProvisioningDb> ProvisioningDb;

        /// <summary>
        /// Each private raw context like this one sits beside its tenant-scoped wrapper so Dispose
        /// can reach it. The wrappers themselves are not disposed here.
        /// </summary>
        private readonly Lazy<BRAREREN.MatchPoint.Workspaces.Core.WorkspacesDbContext> workspaceDbContext;

        public readonly Lazy<BRAREREN.MatchPoint.Workspaces.Core.TenantScopedWorkspacesDb> WorkspaceDb;

        private readonly Lazy<GovernanceDbContext> governanceDbContext;

        public readonly Lazy<TenantScopedGovernanceDb> GovernanceDb;


        private readonly Lazy<MetadataDbContext> metadataDbContext;

        public readonly Lazy<TenantScopedMetadataDb> MetadataDb;

        /// <summary>
        /// Nothing is created in the constructor; each field only captures connectionString and
        /// tenantId in a closure. For example, reading WorkspaceDb.Value first forces
        /// workspaceDbContext.Value, then wraps that context together with tenantId.
        /// </summary>
        public DbContextFactory(string connectionString, string tenantId)
        {
            ConfigDb = new Lazy<ConfigStoreDbContext>(() =>
            {
                return new ConfigStoreDbContext(new DbContextOptionsBuilder<ConfigStoreDbContext>()
                            .UseSqlite(connectionString).Options);
            });

            this.provisioningDbContext = new Lazy<BRAREREN.MatchPoint.Provisioning.Core.ProvisioningDbContext>(delegate ()
            {
                return new BRAREREN.MatchPoint.Provisioning.Core.ProvisioningDbContext(connectionString);
            });
            this.ProvisioningDb = new Lazy<TenantScopedProvisioningDb>(() =>
            {
                // The provisioning and workspace wrappers take the tenant id as a plain string.
                // The governance and metadata wrappers below take it inside a TenantInfo.
                return new TenantScopedProvisioningDb(this.provisioningDbContext.Value, tenantId);
            });

            this.workspaceDbContext = new Lazy<BRAREREN.MatchPoint.Workspaces.Core.WorkspacesDbContext>(delegate ()
            {
                return new BRAREREN.MatchPoint.Workspaces.Core.WorkspacesDbContext(connectionString);
            });
            this.WorkspaceDb = new Lazy<BRAREREN.MatchPoint.Workspaces.Core.TenantScopedWorkspacesDb>(() =>
            {
                return new BRAREREN.MatchPoint.Workspaces.Core.TenantScopedWorkspacesDb(this.workspaceDbContext.Value, tenantId);
            });

            governanceDbContext = new Lazy<GovernanceDbContext>(() =>
            {
                return new GovernanceDbContext(connectionString);
            });
            GovernanceDb = new Lazy<TenantScopedGovernanceDb>(() =>
            {
                return new TenantScopedGovernanceDb(governanceDbContext.Value, new TenantInfo { TenantId = tenantId });
            });

            metadataDbContext = new Lazy<MetadataDbContext>(() =>
            {
                return new MetadataDbContext(connectionString);
            });

            MetadataDb = new Lazy<TenantScopedMetadataDb>(() =>
            {
                return new TenantScopedMetadataDb(metadataDbContext.Value, new TenantInfo { TenantId = tenantId });
            });
        }


        /// <summary>
        /// Disposal goes through the raw contexts that the wrappers hold. Checking IsValueCreated
        /// keeps Dispose from building a context only to dispose it.
        /// </summary>
        public void Dispose()
        {
            if (ConfigDb.IsValueCreated)
            {
                ConfigDb.Value.Dispose();
            }

            if (this.provisioningDbContext.IsValueCreated)
            {
                this.provisioningDbContext.Value.Dispose();
            }

            if (this.workspaceDbContext.IsValueCreated)
            {
                this.workspaceDbContext.Value.Dispose();
            }

            if (this.governanceDbContext.IsValueCreated)
            {
                this.governanceDbContext.Value.Dispose();
            }

            if (this.metadataDbContext.IsValueCreated)
            {
                this.metadataDbContext.Value.Dispose();
            }
        }
    }
}
