/*
 * Entity Framework model for workspace data: type configs, jobs, requests, roles, identities,
 * assignments and counters, each tied to a tenant. OnModelCreating sets the relations, required
 * columns and unique indexes. Cascade delete is turned off on the tenant links and several others,
 * so dependent rows must be removed before the row they point to.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.ComponentModel.DataAnnotations;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Workspaces.Core.Models;
using BRAREREN.MatchPoint.Workspaces.Core.Counters;

namespace BRAREREN.MatchPoint.Workspaces.Core
{
    public class WorkspacesDbContext : DbContext, ITenantScopedDbContext
    {
        public DbSet<WorkspaceTypeConfig> WorkspaceTypeConfigs { get; set; }
        public DbSet<Tenant> Tenants { get; set; }
        public DbSet<WorkspaceJob> WorkspaceJobs { get; set; }
        public DbSet<Identity> Identities { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Assignment> Assignments { get; set; }
        public DbSet<Counter> Counters { get; set; }
        public DbSet<WorkspaceRequest> WorkspaceRequests { get; set; }

        /// <summary>
        /// The parameterless form lets EF find the connection by convention; the last overload
        /// disposes the given connection with the context only when contextOwnsConnection is true.
        /// </summary>
        public WorkspacesDbContext() { }

        public WorkspacesDbContext(string connectionString) : base(connectionString) { }

        public WorkspacesDbContext(DbConnection connection, bool contextOwnsConnection) : base(connection, contextOwnsConnection) { }

        protected override void OnModelCreating(DbModelBuilder builder)
        {
            base.OnModelCreating(builder);
            // Features is not mapped, so EF never stores or loads it.
            builder.Entity<Tenant>()
                .Ignore(t => t.Features);
            builder.Entity<Counter>()
                .HasRequired(s => s.Tenant).WithMany().WillCascadeOnDelete(false);
            builder.Entity<Counter>()
                .Property(p => p.Value).IsRequired();
            builder.Entity<WorkspaceRequest>()
                .HasRequired(s => s.Tenant).WithMany().WillCascadeOnDelete(false);
            builder.Entity<WorkspaceRequest>()
                .Property(p => p.Guid).IsRequired();
            builder.Entity<WorkspaceRequest>()
                .Property(p => p.Value).IsRequired();
            builder.Entity<WorkspaceRequest>()
                .HasRequired(p => p.WorkspaceTypeConfig).WithMany().WillCascadeOnDelete(false);
            builder.Entity<WorkspaceRequest>()
                .HasRequired(p => p.Requestor).WithMany().WillCascadeOnDelete(false);
            // Reviewer is optional, so a request can be stored with no reviewer set.
            builder.Entity<WorkspaceRequest>()
                .HasOptional(p => p.Reviewer).WithMany().WillCascadeOnDelete(false);
            builder.Entity<WorkspaceTypeConfig>()
                .HasRequired(s => s.Tenant).WithMany().WillCascadeOnDelete(false);
            builder.Entity<WorkspaceJob>()
                .HasRequired(s => s.Tenant).WithMany().WillCascadeOnDelete(false);
            builder.Entity<WorkspaceJob>()
                .HasRequired(s => s.WorkspaceTypeConfig).WithMany().WillCascadeOnDelete(false);
            builder.Entity<Role>()
                .HasRequired(s => s.Tenant).WithMany().WillCascadeOnDelete(false);
            // RoleKey is required and at most 100 characters; with the index below it is unique
            // per tenant, so two tenants may reuse a key.
            builder.Entity<Role>()
                .Property(s => s.RoleKey).HasMaxLength(100).IsRequired();
            builder.Entity<Role>()
                .HasIndex(s => new { s.RoleKey, s.TenantId }).IsUnique();
            builder.Entity<Identity>()
                .HasRequired(s => s.Tenant).WithMany().WillCascadeOnDelete(false);
            // Identities follow the same pattern: an identity is unique by key, type and tenant
            // together, so one key can exist under different types.
            builder.Entity<Identity>()
                .Property(s => s.Key).HasMaxLength(100).IsRequired();
            builder.Entity<Identity>()
                .Property(s => s.Name).IsRequired();
            builder.Entity<Identity>()
                .HasIndex(s => new { s.Key, s.Type, s.TenantId }).IsUnique();
            var assignment = builder.Entity<Assignment>();
                assignment.HasRequired(s => s.Tenant).WithMany().WillCascadeOnDelete(false);
                // Identity and Role keep EF's default for required relations, which enables
                // cascade delete, unlike the tenant link above.
                assignment.HasRequired(s => s.Identity);
                assignment.HasRequired(s => s.Role);
                // The config is optional, so an assignment may exist without a workspace type.
                assignment.HasOptional(s => s.WorkspaceTypeConfig);
                // An identity can hold a role only once per tenant and config combination.
                assignment.HasIndex(a => new { a.TenantId, a.IdentityId, a.RoleId, a.WorkspaceTypeConfigId })
                    .IsUnique();
        }
    }
}
