/*
 * Base for tenant-scoped records of a watched SharePoint resource, holding its URL and IDs, a
 * change token string, webhook subscription ID and expiry, and processing state.
 */
namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    using System;
    using Database;

    public abstract class BaseResource : ITenantScopedEntity
    {
        public int Id { get; set; }

        public int TenantId { get; set; }

        public Tenant Tenant { get; set; }

        public string ResourceUrl { get; set; }

        public string ResourceId { get; set; }

        /// <summary>
        /// Each new instance gets a fresh GUID string unless a value is assigned afterward.
        /// </summary>
        public string ResourceUniqueId { get; set; } = CreateUniqueId();

        public string ChangeToken { get; set; }

        public DateTime? LastProcessedOn { get; set; }

        public string WebHookSubscriptionId { get; set; }

        public DateTime? WebHookExpirationDate { get; set; }

        public bool HasReachedMaintenanceErrorThreshold { get; set; }

        public static string CreateUniqueId()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
