/*
 * Defines the Entity Framework context for governance data: a tenants table plus resources, items,
 * maintenance jobs and maintenance errors for the Publishing and Revisions features. Model
 * building stores every DateTime as datetime2, maps the tenant's Features property to the
 * GovernanceFeatures column, makes TenantId unique, and declares required links to Tenant,
 * Resource or MaintenanceJob with cascade delete turned off. Both constructors hook entity
 * materialization so that DateTime values read back are handled as UTC. The empty classes at the
 * end close the generic maintenance base classes into one concrete job, tenant job and resource
 * error type per feature.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.Entity.Core.Objects;
using System.Linq;

using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Governance.Core.Publishing;
using BRAREREN.MatchPoint.Governance.Core.Revisions;


namespace BRAREREN.MatchPoint.Governance.Core.Database
{

    /// <summary>
    /// Exposes one DbSet per table; TenantScopedGovernanceDb wraps these sets for access under one
    /// tenant id.
    /// </summary>
    public class GovernanceDbContext : DbContext, ITenantScopedDbContext
    {
        // Database tables
        public DbSet<Tenant> Tenants { get; set; }

        // Publishing
        public DbSet<PublishingResource> PublishingResources { get; set; }
        public DbSet<PublishingItem> PublishingItems { get; set; }
        public DbSet<PublishingMaintenanceJob> PublishingMaintenanceJobs { get; set; }
        public DbSet<PublishingTenantMaintenanceJob> PublishingTenantMaintenanceJobs { get; set; }
        public DbSet<PublishingResourceMaintenanceError> PublishingResourceMaintenanceErrors { get; set; }

        // Revisions
        public DbSet<RevisionsResource> RevisionsResources { get; set; }
        public DbSet<RevisionsItem> RevisionsItems { get; set; }
        public DbSet<RevisionsMaintenanceJob> RevisionsMaintenanceJobs { get; set; }
        public DbSet<RevisionsTenantMaintenanceJob> RevisionsTenantMaintenanceJobs { get; set; }
        public DbSet<RevisionsResourceMaintenanceError> RevisionsResourceMaintenanceErrors { get; set; }

        // ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~
        // Configuration
        // ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~

        public GovernanceDbContext(DbConnection connection, bool contextOwnsConnection) : base(connection, contextOwnsConnection)
        {
            // Hooking the event in the constructor attaches the handler before any query on this
            // context can materialize entities.
            EnsureUtcDateTimes();
        }
        public GovernanceDbContext(string connectionString) : base(connectionString)
        {
            EnsureUtcDateTimes();
        }

        #region Custom OnModelCreation

        /// <summary>
        /// Configure properties on models
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder builder)
        {
            base.OnModelCreating(builder);

            // all DateTime properties should be a datetime2
            builder.Properties<DateTime>().Configure(p => p.HasColumnType("datetime2"));

            var tenantBuilder = builder.Entity<Tenant>();
            // EF6 maps an unbounded string to nvarchar(max), which SQL Server cannot use as an
            // index key, so the 50-character limit is what lets the unique index below be created.
            tenantBuilder.Property(t => t.TenantId).IsRequired().HasMaxLength(50);
            // have to explicitly rename properties, since we're mapping a DB's property names to class fields
            tenantBuilder.Property(t => t.Features).HasColumnName("GovernanceFeatures");
            // A second tenant row with the same TenantId is rejected by the database when changes
            // are saved.
            tenantBuilder.HasIndex(t => t.TenantId).IsUnique();

            // Each WithMany() has no inverse collection, so Tenant and the other referenced types
            // get no navigation back. With cascade delete off, deleting a row that still has
            // dependents fails instead of removing them.
            builder.Entity<PublishingResource>()
                .HasRequired(r => r.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<PublishingItem>()
                .HasRequired(i => i.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);
            // PublishingItem reaches Tenant both directly and through Resource. With cascade on
            // both paths, SQL Server would reject the schema for having multiple cascade paths.
            builder.Entity<PublishingItem>()
                .HasRequired(i => i.Resource)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<RevisionsResource>()
                .HasRequired(r => r.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<RevisionsItem>()
                .HasRequired(i => i.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);
            builder.Entity<RevisionsItem>()
                .HasRequired(i => i.Resource)
                .WithMany()
                .WillCascadeOnDelete(false);

            // A tenant job row points at both a tenant and a shared maintenance job, and both
            // links are required.
            builder.Entity<PublishingTenantMaintenanceJob>()
                .HasRequired(j => j.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);
            builder.Entity<PublishingTenantMaintenanceJob>()
                .HasRequired(j => j.MaintenanceJob)
                .WithMany()
                .WillCascadeOnDelete(false);

            // A maintenance error row is tied to both the tenant and the resource it was recorded
            // for.
            builder.Entity<PublishingResourceMaintenanceError>()
                .HasRequired(r => r.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);
            builder.Entity<PublishingResourceMaintenanceError>()
                .HasRequired(r => r.Resource)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<RevisionsTenantMaintenanceJob>()
                .HasRequired(j => j.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);
            builder.Entity<RevisionsTenantMaintenanceJob>()
                .HasRequired(j => j.MaintenanceJob)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<RevisionsResourceMaintenanceError>()
                .HasRequired(r => r.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);
            builder.Entity<RevisionsResourceMaintenanceError>()
                .HasRequired(r => r.Resource)
                .WithMany()
                .WillCascadeOnDelete(false);
        }

        #endregion // OnModelCreating


        #region Load event handlers

        /// <summary>
        /// ObjectMaterialized fires for each entity as EF builds it from query results. Without
        /// this handler, values read from datetime2 columns come back with
        /// DateTimeKind.Unspecified.
        /// </summary>
        private void EnsureUtcDateTimes()
        {
            // ensure that DateTimes read from the database are DateTimeKind.Utc
            ((IObjectContextAdapter)this).ObjectContext.ObjectMaterialized += (sender, e) => DateTimeKindAttribute.Apply(e.Entity, DateTimeKind.Utc);
        }
        #endregion

    }


    /// <summary>
    /// EF cannot map an open generic class, so these empty subclasses give each feature a concrete
    /// entity type for the DbSets above.
    /// </summary>
    public class PublishingResourceMaintenanceError : BaseResourceMaintenanceError<PublishingResource>
    {
    }

    public class PublishingTenantMaintenanceJob : BaseTenantMaintenanceJob<PublishingMaintenanceJob>
    {
    }

    public class PublishingMaintenanceJob : BaseMaintenanceJob
    {
    }

    public class RevisionsResourceMaintenanceError : BaseResourceMaintenanceError<RevisionsResource>
    {
    }

    public class RevisionsTenantMaintenanceJob : BaseTenantMaintenanceJob<RevisionsMaintenanceJob>
    {
    }

    public class RevisionsMaintenanceJob : BaseMaintenanceJob
    {
    }
}
