using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Common.Jobs.Maintenance
{
    /// <summary>
    /// Represents a job that executes maintenance work for each tenant. See BaseTenantMaintenanceJob for mor info
    /// </summary>
    public abstract class BaseMaintenanceJobRunner  < 
        TResource,
        TResourceMaintenanceError,
        TMaintenanceJob, 
        TTenantMaintenanceJob  > 
        where TResource : BaseResource
        where TResourceMaintenanceError : BaseResourceMaintenanceError<TResource>, new()
        where TMaintenanceJob : BaseMaintenanceJob, new()
        where TTenantMaintenanceJob : BaseTenantMaintenanceJob<TMaintenanceJob>, new()
    {
        /// <summary>
        /// Resources will be updated if they expire within this number of days
        /// </summary>
        public static int RefreshOffsetInDays = 10;
        
        protected readonly ILogger Logger;
        
        private readonly IMaintenanceJobsDbContext<TMaintenanceJob, TTenantMaintenanceJob> db;

        /// <summary>
        /// Creates a tenant scoped db that lets you perform operations for a given tenant
        /// </summary>
        /// <param name="tenantId">The tenant string ID</param>
        /// <returns>The tenant scoped database context</returns>
        protected abstract ITenantScopedMaintenanceJobsDb<TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob> CreateTenantScopedDb(string tenantId);

        /// <summary>
        /// Creates the resource subscriber webhook
        /// </summary>
        /// <param name="tenantId">The tenant string ID</param>
        /// <returns>The resource subscriber webhook</returns>
        protected abstract ISubscribeWebHook<TResource> CreateWebHookSubscriber(string tenantId);

        /// <summary>
        /// Gets a base queryable for the type of items handled by the maintenance runner 
        /// </summary>
        /// <returns></returns>
        protected abstract IQueryable<TResource> GetBaseQuery();
        
        protected BaseMaintenanceJobRunner(
            ILogger logger, 
            IMaintenanceJobsDbContext<TMaintenanceJob, TTenantMaintenanceJob> db)
        {
            this.Logger = logger;
            this.db = db;
        }
        
        /// <summary>
        /// Runs the web hook refresher
        /// </summary>
        public async Task<TTenantMaintenanceJob[]> Run()
        {
            // Create the maintenance job
            TMaintenanceJob maintenanceJob = new TMaintenanceJob { StartedDate = DateTime.UtcNow };
            // The parent job is saved first so that its generated Id exists before tenant jobs
            // reference it.
            maintenanceJob = this.db.GetMaintenanceJobsDbSet().Add(maintenanceJob);
            await db.SaveChangesAsync();

            List<TTenantMaintenanceJob> results = new List<TTenantMaintenanceJob>();

            // Groups list items by tenant
            IDictionary<TenantInfo, BaseResource[]> resourcesByTenant = GetExpiringResourcesByTenant();
            

            // Each tenant is isolated: an exception marks the whole job as having errors and moves
            // on to the next tenant.
            foreach (var kv in resourcesByTenant)
            {
                // TenantDbId holds the tenant's integer database key; TenantId is its string
                // identifier.
                int tenantDbId = Convert.ToInt32(kv.Key.TenantDbId);
                string tenantId = kv.Key.TenantId;
                try
                {
                    // Processes the tenant items
                    TTenantMaintenanceJob job = await this.ProcessResourcesFromTenant(
                        kv.Value, 
                        tenantId, 
                        tenantDbId,
                        maintenanceJob.Id);
                    
                    // Adds the job to the result list
                    results.Add(job);
                }
                catch (Exception ex)
                {
                    // HasErrors is set here and also after the loop, so a tenant that threw and a
                    // tenant with failed items both flag the job.
                    maintenanceJob.HasErrors = true;
                    Logger.LogError(ex, "Failed to process tenant with ID " + tenantId + ": " + ex.Message);
                }
            }

            // Determines if the job has errors
            maintenanceJob.HasErrors = maintenanceJob.HasErrors || results.Any(r => r.ItemsFailed > 0);
            maintenanceJob.CompletedDate = DateTime.UtcNow;
            // This single save also writes the tenant jobs added in ProcessResourcesFromTenant,
            // along with any other pending changes in this context.
            await this.db.SaveChangesAsync();
            
            // Returns the processed tenant jobs
            return results.ToArray();
        }

        /// <summary>
        ///     Gets all resources by tenant from the database whose web hooks expire within the refresh offset and
        ///     whose tenant is still valid.
        /// </summary>
        /// <returns>A collection of resource item collections, grouped by tenant</returns>
        public IDictionary<TenantInfo, BaseResource[]> GetExpiringResourcesByTenant()
        {
            this.Logger.LogTrace("Getting query for items from the database...");

            // A resource is selected only when its tenant's ValidUntil is today or later and its
            // webhook expires in fewer than RefreshOffsetInDays whole days. With an offset of 10,
            // an expiry 9 days out is renewed, 10 days out is not, and one already past gives a
            // negative difference and is also included. Resources past the maintenance error
            // threshold are excluded.
            IQueryable<TResource> query = GetBaseQuery()
                .Where(r => r.WebHookExpirationDate != null
                            && r.WebHookSubscriptionId != null
                            && r.HasReachedMaintenanceErrorThreshold == false
                            && DbFunctions.DiffDays(DateTime.UtcNow, r.Tenant.ValidUntil) >= 0
                            && DbFunctions.DiffDays(DateTime.UtcNow, r.WebHookExpirationDate.Value) < RefreshOffsetInDays)
                .Include(r=>r.Tenant);
            
            this.Logger.LogTrace("Got query for items from the database...");

            this.Logger.LogTrace("Grouping items by tenant id...");
            // GET THE RESOURCES EXPIRING WITHING {OFFSET}
            IDictionary<TenantInfo, BaseResource[]> itemsByTenant = query
                .GroupBy(
                    r => new
                            {
                                TenantDbId = r.TenantId, r.Tenant.TenantId
                            }, 
                    r => r)
                .ToDictionary(
                    g => new TenantInfo
                    {
                        TenantDbId = g.Key.TenantDbId, 
                        TenantId = g.Key.TenantId
                    },
                    g=>g.OfType<BaseResource>().ToArray());

            this.Logger.LogTrace("Grouped items by tenant id...");
            
            return itemsByTenant;
        }

        /// <summary>
        /// Renews web hooks for all resources from a tenant
        /// </summary>
        /// <param name="resources">The resources from a tenant</param>
        /// <returns>The processed tenant job</returns>
        private async Task<TTenantMaintenanceJob> ProcessResourcesFromTenant(
            IEnumerable<BaseResource> resources,
            string tenantId,
            int tenantDbId,
            int maintenanceJobDbId)
        {
            // Create a maintenance job
            TTenantMaintenanceJob result = 
                    new TTenantMaintenanceJob { StartedDate = DateTime.UtcNow, TenantId = tenantDbId };

            // Create the log object for this job
            TenantMaintenanceJobLog log = new TenantMaintenanceJobLog();

            // Create a maintainer for the tenant
            ResourceMaintainer<TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob> maintainer = 
                    new ResourceMaintainer<TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob>(
                        Logger, 
                        this.CreateWebHookSubscriber(tenantId), 
                        this.CreateTenantScopedDb(tenantId),
                        log);

            // Process all resource
            foreach (BaseResource resource in resources)
            {
                // Resources are processed one at a time; the maintainer writes its outcomes into
                // the shared log.
                await maintainer.ProcessResource(resource);
            }

            // Sets the log properties from the processed resources
            result.ItemsProcessed = log.UpdatedResources.Count;
            result.ItemsFailed = log.FailedResources.Count;
            // The full log is stored as JSON in ResultJson, and the Log property reads it back.
            result.ResultJson = JsonConvert.SerializeObject(log);

            // Sets the completed date
            result.CompletedDate = DateTime.UtcNow;

            // Add the job to the topmost maintenance job
            result.MaintenanceJobId = maintenanceJobDbId;

            // Saves without calling SaveChanges in order not to commit unrelated databse changes. We'll check for changes after the job is completed
            return this.db.GetTenantMaintenanceJobsDbSet().Add(result);
        }


    }
}
