/*
 * Base for a tenant-bound data layer over an Entity Framework context. The constructor resolves
 * and checks the tenant once, and derived classes build wrappers whose queries and writes are
 * limited to that tenant. The Tenant loaded here is reused for the object's lifetime, so the
 * subscription date is not checked again.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;
using BRAREREN.MatchPoint.Common.Exceptions;

namespace BRAREREN.MatchPoint.Common.Database
{
    public class BaseTenantScopedDb<TDbContext> where TDbContext : DbContext, ITenantScopedDbContext
    {
        protected readonly TDbContext DbContext;
        protected DbSet<Tenant> Tenants => DbContext.Tenants;
        public string ConnectionString => DbContext.Database.Connection.ConnectionString;
        private readonly string tenantId;
        public readonly Tenant Tenant;

        public BaseTenantScopedDb(TDbContext dbContext, string tenantId)
        {
            DbContext = dbContext;
            // Replaces any SQL logging on the shared context with a no-op.
            DbContext.Database.Log = _ => { };
            this.tenantId = tenantId;
            Tenant = EnsureTenantIsValid();
        }
        public void SaveChanges()
        {
            DbContext.SaveChanges();
        }

        public TDbContext GetDbContext()
        {
            return DbContext;
        }

        protected ITenantScopedEntityWrapper<TTenantScopedEntity> CreateEntityWrapper<TTenantScopedEntity>(
            DbSet<TTenantScopedEntity> dbSet,
            Expression<Func<TTenantScopedEntity, bool>> additionalFilter = null)
            where TTenantScopedEntity : class, ITenantScopedEntity
            => new TenantScopedEntityWrapper<TTenantScopedEntity, TDbContext>(DbContext, dbSet, Tenant,
                additionalFilter);

        private Tenant EnsureTenantIsValid()
        {
            // Matches the external string id, not the database key Id.
            var tenant = DbContext.Tenants.FirstOrDefault(t => t.TenantId == tenantId);
            if (tenant == null)
            {
                throw new InvalidTenantException(tenantId);
            }

            // A subscription counts as expired only once ValidUntil is strictly earlier than the
            // current UTC time.
            if (tenant.ValidUntil < DateTime.UtcNow)
            {
                throw new InvalidTenantSubscriptionException(tenant);
            }

            return tenant;
        }
    }
}
