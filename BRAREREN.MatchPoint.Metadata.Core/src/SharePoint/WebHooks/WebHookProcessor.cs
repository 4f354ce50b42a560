/*
 * Turns incoming SharePoint web hook notifications into ResourceTrigger rows on the unscoped
 * MetadataDbContext. Each notification is matched to a Resource by its resource id, plus a
 * ClientState equal to the resource's URL or unique id. At most one open trigger per resource is
 * created, and all new triggers are saved together after the loop.
 */
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks
{
    public class WebHookProcessor : IWebHookProcessor
    {
        private readonly MetadataDbContext unscopedDb;

        public WebHookProcessor(MetadataDbContext unscopedDb)
        {
            this.unscopedDb = unscopedDb;
        }

        /// <summary>
        /// Returns only the triggers created by this call, possibly none; a missing ClientState or
        /// an unknown resource throws before this call reaches SaveChangesAsync.
        /// </summary>
        public async Task<ResourceTrigger[]> CreateTriggers(params NotificationModel[] notifications)
        {
            bool requiresSave = false;
            DateTime utcNow = DateTime.UtcNow;
            var newTriggers = new System.Collections.Generic.List<ResourceTrigger>();

            foreach (NotificationModel notification in notifications)
            {
                if (string.IsNullOrEmpty(notification.ClientState))
                {
                    throw new Exception("Invalid callback, ClientState must be set.");
                }

                // The lookup spans all tenants, so the resource id together with ClientState is
                // what ties a notification to one row; resources under a deleted URL assignment
                // never match.
                Resource resource = await unscopedDb.Resources
                    .FirstOrDefaultAsync(r => r.ResourceId == notification.Resource && (r.ResourceUrl == notification.ClientState || r.ResourceUniqueId == notification.ClientState) && r.UrlAssignment.IsDeleted == false);

                if (resource == null)
                {
                    throw new Exception($"Cannot find resource for web hook callback on web '{notification.SiteUrl}' from tenant '{notification.TenantId}' and resource '{notification.Resource}'.");
                }

                // The database check below cannot see triggers added in this loop but not yet
                // saved, so this in-memory list catches repeats in the same batch; for example,
                // three notifications for resource 7 create one trigger.
                bool isNewTrigger = !newTriggers.Any(t => t.ResourceId == resource.Id);

                if (isNewTrigger)
                {
                    // An existing trigger with ProcessedOn null already covers this resource, so
                    // no second trigger is added until that one is processed.
                    bool isNewTriggerForResource = !unscopedDb.ResourceTriggers.Any(t => t.ResourceId == resource.Id && t.ProcessedOn == null);

                    if (isNewTriggerForResource)
                    {
                        ResourceTrigger trigger = unscopedDb.ResourceTriggers.Add(new ResourceTrigger()
                        {
                            CreatedOn = utcNow,
                            ProcessedOn = null,
                            ResourceId = resource.Id,
                            Resource = resource,
                            TenantId = resource.TenantId
                        });

                        newTriggers.Add(trigger);
                        requiresSave = true;
                    }
                }
            }

            if (requiresSave)
            {
                await unscopedDb.SaveChangesAsync();
            }

            return newTriggers.ToArray();
        }
    }
}
