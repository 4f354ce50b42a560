/*
 * Entity Framework Core context for the configuration store, exposing the config, tenant, user
 * config and proxy modificator tables. The model leaves Tenant.Features out of the database, gives
 * tenant ids a unique index, and requires both a config's key and its value.
 */
using BRAREREN.MatchPoint.Common.Database;
using Microsoft.EntityFrameworkCore;
using BRAREREN.MatchPoint.Config.Core.Database.Models;

namespace BRAREREN.MatchPoint.Config.Core.Database
{
    public class ConfigStoreDbContext : DbContext
    {
        public ConfigStoreDbContext(DbContextOptions options) : base(options)
        {

        }


        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            // A second tenant row with the same TenantId fails on save because of this unique
            // index.
            builder.Entity<Tenant>()
                .Ignore(t => t.Features)
                .HasIndex(t => t.TenantId)
                .IsUnique();
            builder.Entity<Models.Config>()
                .Property(c => c.Key)
                .IsRequired();
            builder.Entity<Models.Config>()
                .Property(c => c.Value)
                .IsRequired();
        }


        public DbSet<Models.Config> Configs { get; set; }
        public DbSet<Tenant> Tenants { get; set; }
        public DbSet<UserConfig> UserConfigs { get; set; }
        public DbSet<ProxyModificator> ProxyModificators { get; set; }
    }
}
