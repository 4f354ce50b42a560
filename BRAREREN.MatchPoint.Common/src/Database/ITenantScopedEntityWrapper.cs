/*
 * Contract for tenant-filtered access to one entity set, plus a soft-delete helper.
 */
using System.Linq;
using System.Collections.Generic;

namespace BRAREREN.MatchPoint.Common.Database
{
    public interface ITenantScopedEntityWrapper<TEntity> where TEntity : ITenantScopedEntity
    {
        Tenant Tenant { get; }
        IQueryable<TEntity> Query { get; }
        TEntity AddOrUpdate(TEntity entity);
        void RemoveRange(List<TEntity> entitiesToRemove);
        void Remove(TEntity entityToRemove);
    }

    public static class TenantScopedEntityWrapperExtensions
    {
        /// <summary>
        /// Soft delete: sets the flag and saves through AddOrUpdate, which copies it onto the
        /// stored row. With TenantScopedEntityWrapper, that row then drops out of Query.
        /// </summary>
        public static void MarkAsDeleted<TEntity>(this ITenantScopedEntityWrapper<TEntity> wrapper, TEntity entity)
            where TEntity : IDeletableTenantScopedEntity
        {
            entity.IsDeleted = true;
            wrapper.AddOrUpdate(entity);
        }
    }
}
