/*
 * Entity Framework 6 context for the metadata module: it exposes the tenant, configuration, job,
 * maintenance, URL assignment, resource and trigger tables and shapes their schema in
 * OnModelCreating. The relations to Tenant configured here, and the maintenance links, are mapped
 * as required without cascade delete. The database therefore refuses to remove a parent row while
 * dependents remain, so dependents must be deleted first. Generic maintenance code reaches the two
 * maintenance job sets through the IMaintenanceJobsDbContext accessors. TenantScopedMetadataDb and
 * WebHookProcessor both work on an instance of this context.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Metadata.Core.Database
{
    public class MetadataDbContext : DbContext, ITenantScopedDbContext, IMaintenanceJobsDbContext<MetadataMaintenanceJob, MetadataTenantMaintenanceJob>
    {
        public DbSet<Tenant> Tenants { get; set; }
        public DbSet<MetadataConfig> Configs { get; set; }
        public DbSet<Job> Jobs { get; set; }
        public DbSet<MetadataMaintenanceJob> MetadataMaintenanceJobs { get; set; }
        public DbSet<MetadataTenantMaintenanceJob> MetadataTenantMaintenanceJobs { get; set; }
        public DbSet<MetadataResourceMaintenanceError> MetadataResourceMaintenanceErrors { get; set; }
        public DbSet<UrlAssignment> UrlAssignments { get; set; }
        public DbSet<Resource> Resources { get; set; }
        public DbSet<ResourceTrigger> ResourceTriggers { get; set; }

        /// <summary>
        /// With contextOwnsConnection true, disposing the context also disposes the supplied
        /// connection; with false the caller keeps ownership and must close it.
        /// </summary>
        public MetadataDbContext(DbConnection connection, bool contextOwnsConnection)
            : base(connection, contextOwnsConnection)
        {

        }

        /// <summary>
        /// The string goes unchanged to DbContext, which accepts either a full connection string or
        /// the name of one in the application configuration.
        /// </summary>
        public MetadataDbContext(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Both accessors return the same sets as the properties above, so code typed only against
        /// IMaintenanceJobsDbContext can work on this context.
        /// </summary>
        public DbSet<MetadataMaintenanceJob> GetMaintenanceJobsDbSet()
        {
            return MetadataMaintenanceJobs;
        }

        public DbSet<MetadataTenantMaintenanceJob> GetTenantMaintenanceJobsDbSet()
        {
            return MetadataTenantMaintenanceJobs;
        }

        /// <summary>
        /// EF calls this when it first builds the model for this context type and then caches the
        /// result, so edits here change the schema for every later instance.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder builder)
        {
            base.OnModelCreating(builder);

            // Set a default column type for DateTime properties
            builder.Properties<DateTime>()
                .Configure(p => { p.HasColumnType("datetime2"); });

            // Features gets no column and stays an in-memory property; TenantId is limited to 50
            // characters and may not be null.
            builder.Entity<Tenant>()
                .Ignore(t => t.Features)
                .Property(c => c.TenantId)
                .HasMaxLength(50)
                .IsRequired();

            // Each TenantId value can appear on only one Tenant row, so a second insert with the
            // same id fails at the database.
            builder.Entity<Tenant>()
                .HasIndex(t => t.TenantId)
                .IsUnique();

            // Disable cascade delete for references to Tenant, because multiple cascaded deletes on one table are not allowed!
            builder.Entity<UrlAssignment>()
                .HasRequired(a => a.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<ResourceTrigger>()
                .HasRequired(t => t.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<Job>()
                .HasRequired(j => j.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            // A tenant maintenance job row depends on both one tenant and one
            // MetadataMaintenanceJob; with cascading off for both, a maintenance job cannot be
            // deleted while its tenant rows still exist.
            builder.Entity<MetadataTenantMaintenanceJob>()
                .HasRequired(j => j.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<MetadataTenantMaintenanceJob>()
                .HasRequired(j => j.MaintenanceJob)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<MetadataResourceMaintenanceError>()
                .HasRequired(r => r.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<MetadataResourceMaintenanceError>()
                .HasRequired(r => r.Resource)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<Resource>()
                .HasRequired(r => r.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<Resource>()
                .Property(r => r.ResourceId)
                .HasMaxLength(50)
                .IsRequired();

            builder.Entity<Resource>()
                .Property(r => r.ResourceUniqueId)
                .HasMaxLength(50)
                .IsRequired();

            // Without a length, this string column would be nvarchar(max), which SQL Server cannot
            // use as an index key, so the unique index below depends on this limit.
            builder.Entity<Resource>()
                .Property(r => r.ResourceUrl)
                .HasMaxLength(400)
                .IsRequired();

            // The same URL may occur under several URL assignments but only once within one: (url
            // A, assignment 1) and (url A, assignment 2) can coexist, while a second (url A,
            // assignment 1) is rejected.
            builder.Entity<Resource>()
                .HasIndex(r => new { r.ResourceUrl, r.UrlAssignmentId })
                .IsUnique();

            builder.Entity<MetadataConfig>()
                .HasRequired(c => c.Tenant)
                .WithMany()
                .WillCascadeOnDelete(false);

            builder.Entity<MetadataConfig>()
                .Property(c => c.Key)
                .HasMaxLength(100)
                .IsRequired();

            // One value per key per tenant: tenants 1 and 2 may both store key X, but tenant 1
            // cannot store X twice.
            builder.Entity<MetadataConfig>()
                .HasIndex(c => new { c.Key, c.TenantId })
                .IsUnique();
        }
    }
}
