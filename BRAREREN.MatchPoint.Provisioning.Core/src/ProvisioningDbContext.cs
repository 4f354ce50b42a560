/*
 * Entity Framework context for tenants and provisioning jobs. It keeps Tenant.Features out of the
 * mapping, maps every DateTime property to datetime2, and marks the job's identifying and
 * template-location columns as required.
 */
using System;
using System.Data.Entity;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Provisioning;

namespace BRAREREN.MatchPoint.Provisioning.Core;

public class ProvisioningDbContext: DbContext, ITenantScopedDbContext
{
    public DbSet<Tenant> Tenants { get; set; }

    public DbSet<ProvisioningJob> ProvisioningJobs { get; set; }

    public ProvisioningDbContext(string connectionString) : base(connectionString) { }


    protected override void OnModelCreating(DbModelBuilder builder)
    {
        base.OnModelCreating(builder);

        builder.Entity<Tenant>().Ignore(t => t.Features);

        var provisioningJobModelBuilder = builder.Entity<ProvisioningJob>();
        // This convention applies to DateTime properties of all mapped entities, not only to
        // ProvisioningJob.
        builder.Properties<DateTime>()
            .Configure(c => c.HasColumnType("datetime2"));   // since we need to support SQL Server 2008 datetime2 is used (= better resolution)

        // Saving a job without any of these six values fails validation.
        provisioningJobModelBuilder.Property(c => c.Id).IsRequired();
        provisioningJobModelBuilder.Property(c => c.Status).IsRequired();
        provisioningJobModelBuilder.Property(c => c.TargetWebUrl).IsRequired();
        provisioningJobModelBuilder.Property(c => c.TemplateContainer).IsRequired();
        provisioningJobModelBuilder.Property(c => c.TemplateName).IsRequired();
        provisioningJobModelBuilder.Property(c => c.TemplateWebUrl).IsRequired();
    }
}
