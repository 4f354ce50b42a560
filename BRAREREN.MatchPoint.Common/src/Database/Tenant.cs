/*
 * Defines the tenant record and the interfaces that tie entities and contexts to it. A Tenant has
 * a database key Id and an external string TenantId, and scoped entities point at the key through
 * their int TenantId.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BRAREREN.MatchPoint.Common.Database
{
    public interface ITenant
    {
        int Id { get; set; }
    }

    public interface ITenantScopedEntity
    {
        int Id { get; set; }
        int TenantId { get; set; }
        Tenant Tenant { get; set; }
    }

    public interface IDeletableTenantScopedEntity : ITenantScopedEntity
    {
        bool IsDeleted { get; set; }
    }

    public interface ITenantScopedDbContext
    {
        DbSet<Tenant> Tenants { get; set; }
        int SaveChanges();
    }

    /// <summary>
    /// Newtonsoft.Json writes these as the names "Trial" and "Normal" rather than as numbers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SubscriptionType
    {
        Trial,
        Normal
    }

    public class Tenant : ITenant
    {
        /// <summary>
        /// The database key is left out of JSON, so only the string TenantId identifies a tenant
        /// there.
        /// </summary>
        [JsonIgnore]
        public int Id { get; set; }

        public string TenantId { get; set; }
        public SubscriptionType SubscriptionType { get; set; }

        public DateTime Registered { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// A new tenant gets 90 days from construction; BaseTenantScopedDb rejects it after that.
        /// </summary>
        public DateTime ValidUntil { get; set; } = DateTime.UtcNow.AddDays(90);

        public DateTime? Modified { get; set; } = DateTime.UtcNow;

        public string SubscriptionManager { get; set; }
        public int Features { get; set; }

        public static Tenant EnsureTenant(ITenantScopedDbContext dbContext, string tenantId, string subManager,
            int featureFlags = 0)
        {
            // Empty strings are rejected as well as null.
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new ArgumentException("Tenant id cannot be null");
            }

            var tenantDb = dbContext.Tenants.FirstOrDefault(t =>
                t.TenantId == tenantId);
            // An existing tenant is returned as stored; subManager and featureFlags are not
            // applied to it.
            if (tenantDb != null)
            {
                return tenantDb;
            }

            tenantDb = new Tenant
            {
                TenantId = tenantId,
                SubscriptionManager = subManager,
            };

            // Zero or negative flags leave Features at its default of 0.
            if (featureFlags > 0)
            {
                tenantDb.Features = featureFlags;
            }

            tenantDb = dbContext.Tenants.Add(tenantDb);
            dbContext.SaveChanges();

            return tenantDb;
        }
    }
}
