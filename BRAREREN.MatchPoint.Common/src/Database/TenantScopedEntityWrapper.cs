/*
 * Wraps one DbSet so every read and write is limited to a single tenant. Query rebuilds its filter
 * on each access: the entity's TenantId must equal the tenant's database key, deleted rows are
 * hidden for soft-deletable types, and an optional extra filter is applied last. Writes check or
 * fill in the tenant id first and save at once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq.Expressions;
using System.Reflection;

namespace BRAREREN.MatchPoint.Common.Database
{
    public class TenantScopedEntityWrapper<TEntity, TDbContext> : ITenantScopedEntityWrapper<TEntity>
        where TEntity : class, ITenantScopedEntity
        where TDbContext : DbContext, ITenantScopedDbContext
    {
        private readonly TDbContext dbContext;

        private readonly DbSet<TEntity> dbSet;

        private readonly Expression<Func<TEntity, bool>> additionalFilter;

        public IQueryable<TEntity> Query => SetupQueryExpression(dbSet, additionalFilter);
        public Tenant Tenant { get; }
        /// <summary>
        /// This is the key that entity TenantId values are compared with; the query filter reads it
        /// through reflection.
        /// </summary>
        private int TenantDbId => Tenant.Id;

        public TenantScopedEntityWrapper(TDbContext dbContext,
            DbSet<TEntity> dbSet,
            Tenant tenant,
            Expression<Func<TEntity, bool>> additionalFilter)
        {
            this.dbSet = dbSet;
            this.additionalFilter = additionalFilter;
            this.dbContext = dbContext;
            this.Tenant = tenant;
        }

        public void RemoveRange(List<TEntity> entitiesToRemove)
        {
            // Every entity is checked before any is removed, so one mismatch aborts the whole
            // batch before the set is changed.
            foreach (var entity in entitiesToRemove)
            {
                ValidateTenant(entity);
            }

            dbSet.RemoveRange(entitiesToRemove);
            dbContext.SaveChanges();
        }

        public void Remove(TEntity entityToRemove)
        {
            ValidateTenant(entityToRemove);
            dbSet.Remove(entityToRemove);
            dbContext.SaveChanges();
        }

        public TEntity AddOrUpdate(TEntity entity)
        {
            // The lookup goes through Query. A row of another tenant, a soft-deleted row or a row
            // outside the extra filter is therefore not found, and the entity takes the add
            // branch.
            var exists = Query.FirstOrDefault(t => t.Id == entity.Id);
            if (exists == null)
            {
                ValidateTenant(entity);
                dbSet.Add(entity);
            }
            else
            {
                // Validates before copying, so a rejected update leaves the tracked entity unchanged
                // and a missing tenant id is filled in before it reaches the tracked entity.
                ValidateTenant(entity);
                dbContext.Entry(exists).CurrentValues.SetValues(entity);
            }

            dbContext.SaveChanges();
            // Returns the argument, which on update is the caller's object, not the tracked one.
            return entity;
        }

        private void ValidateTenant(TEntity entity)
        {
            // An entity with no tenant set is adopted: with a key of 5, an entity with TenantId 0
            // and no Tenant becomes TenantId 5. A set Tenant or a positive TenantId must equal the
            // key, so TenantId 7 throws.
            if (entity.Tenant == null && entity.TenantId == 0)
            {
                entity.TenantId = TenantDbId;
                return;
            }

            if (entity.Tenant != null && entity.Tenant.Id != TenantDbId)
            {
                throw new Exception(
                    $"Tenant.Id of entity of type '{entity.GetType().Name}' doesn't match user's tenant.");
            }

            if (entity.TenantId > 0 && entity.TenantId != TenantDbId)
            {
                throw new Exception(
                    $"TenantId of entity of type '{entity.GetType().Name}' doesn't match user's tenant.");
            }
        }

        private IQueryable<TEntity> SetupQueryExpression(DbSet<TEntity> dbSet,
            Expression<Func<TEntity, bool>> additionalFilter)
        {
            var parameter = Expression.Parameter(typeof(TEntity), "e");
            // Builds e => e.TenantId == this.TenantDbId. The wrapper is embedded as a constant and
            // its property is read, so Entity Framework takes the key's value when the query runs.
            var tenantFilter = Expression.Equal(
                Expression.Property(
                    parameter,
                    typeof(ITenantScopedEntity).GetMethod("get_TenantId")),
                Expression.Property(Expression.Constant(
                        this, typeof(TenantScopedEntityWrapper<TEntity,TDbContext>)),
                    typeof(TenantScopedEntityWrapper<TEntity, TDbContext>).GetMethod("get_TenantDbId",
                        BindingFlags.Instance | BindingFlags.NonPublic))
            );

            var query = dbSet.Where(Expression.Lambda<Func<TEntity, bool>>(tenantFilter, parameter));

            // IQueryable is covariant, so this matches when TEntity implements
            // IDeletableTenantScopedEntity. The !IsDeleted filter is added on the interface type,
            // and OfType casts the result back to TEntity.
            if (query is IQueryable<IDeletableTenantScopedEntity> deletableQuery)
            {
                parameter = Expression.Parameter(typeof(IDeletableTenantScopedEntity), "e");
                var notDelFilter = Expression.Not(
                    Expression.Property(parameter,
                        typeof(IDeletableTenantScopedEntity).GetMethod("get_IsDeleted")));
                query = deletableQuery.Where(Expression.Lambda<Func<IDeletableTenantScopedEntity, bool>>(notDelFilter,
                    parameter)).OfType<TEntity>();
            }

            if (additionalFilter != null)
            {
                query = query.Where(additionalFilter);
            }

            return query;
        }
    }
}
