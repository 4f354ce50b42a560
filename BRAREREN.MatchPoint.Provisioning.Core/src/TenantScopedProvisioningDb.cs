/*
 * Tenant-scoped database over ProvisioningDbContext. It reaches the jobs through a wrapper that
 * the base class builds for this context and tenant id.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Data.Entity.Validation;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Provisioning;

namespace BRAREREN.MatchPoint.Provisioning.Core;

public class TenantScopedProvisioningDb : BaseTenantScopedDb<ProvisioningDbContext>
{
    public readonly ITenantScopedEntityWrapper<ProvisioningJob> ProvisioningJobs;

    public TenantScopedProvisioningDb(ProvisioningDbContext dbContext, string tenantId) : base(dbContext, tenantId)
    {
        ProvisioningJobs = this.CreateEntityWrapper(dbContext.ProvisioningJobs);
    }
}
