/*
 * Tenant-scoped counter row holding the last number issued for a key. The Timestamp row version
 * makes a save fail when another writer changed the row first.
 */
using BRAREREN.MatchPoint.Common.Database;
using System.ComponentModel.DataAnnotations;

namespace BRAREREN.MatchPoint.Workspaces.Core.Counters
{
    public class Counter : ITenantScopedEntity
    {
        public int Id { get; set; }
        public int TenantId { get; set; }
        public Tenant Tenant { get; set;}
        public int Value { get; set; }
        public string Key { get; set; }
        [Timestamp]
        public byte[] RowVersion { get; set; }
    }
}
