/*
 * Database row holding the publishing state of one list item. ItemId is the SharePoint item id,
 * and ResourceId is the list it belongs to. PublishingHelper.SyncItem copies the dates and flag
 * from the item's fields.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using System;

namespace BRAREREN.MatchPoint.Governance.Core.Publishing
{
    public class PublishingItem : IBaseItem<PublishingResource>, ITenantScopedEntity
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public Tenant Tenant { get; set; }
        public int ResourceId { get; set; }
        public PublishingResource Resource { get; set; }

        public int ItemId { get; set; }
        public DateTime? PublishDate { get; set; }
        public DateTime? UnpublishDate { get; set; }
        public bool IsPublished { get; set; }

        public PublishingItem() { }
    }
}
