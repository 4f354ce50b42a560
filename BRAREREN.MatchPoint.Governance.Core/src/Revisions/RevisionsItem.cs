/*
 * Database record of one SharePoint item's revision state, tied to a tenant and a revisions
 * resource. SyncItem finds it by ItemId together with ResourceId, treats Id 0 as not yet stored,
 * and does not remove it again once IsDeleted is set.
 */
using System;

using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Database;

namespace BRAREREN.MatchPoint.Governance.Core.Revisions
{
    public class RevisionsItem : IBaseItem<RevisionsResource>, ITenantScopedEntity, IRevisionsItem
    {
        public int Id { get; set; }

        //--- RELATION TO TENANT -------------------------------------------------
        public int TenantId { get; set; }
        public Tenant Tenant { get; set; }

        //--- RELATION TO LIST -------------------------------------------------
        public int ResourceId { get; set; }
        public RevisionsResource Resource { get; set; }

        //--- ITEM PROPERTIES ------------------------------------------------------------

        //--- LISTITEM ID -------------------------------------------------
        public int ItemId { get; set; }

        //--- REVISION PROPERTIES -------------------------------------------------
        public DateTime? LastRevisionDate { get; set; }
        /// <summary>
        /// All three values are nullable. When all three are null, IsEmpty reads the record as
        /// never synced, and a null interval makes due dates follow the resource.
        /// </summary>
        public DateTime? NextRevisionDate { get; set; }
        public int? RevisionInterval { get; set; }

        public bool IsPublished { get; set; }

        //--- IS DELETED PROPERTY -------------------------------------------------
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Stays null unless the item is recycled.
        /// </summary>
        public Guid? RecycleBinGuid { get; set; }
    }
}
