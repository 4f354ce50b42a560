/*
 * Renews the webhook subscription of one resource per call and records the outcome. On success,
 * ProcessResource archives the resource's active errors and lists its URL in the shared job log.
 * On failure, it stores an error row, flags the resource once ErrorThreshold active errors exist,
 * and lists it as failed. Failures of the subscribe call and of error storage are caught inside
 * ProcessResource, so one TenantMaintenanceJobLog can collect a whole run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Common.Jobs.Maintenance
{
    public class FailedResource
    {
        public string ResourceUrl { get; set; }
        public string ExceptionMessage { get; set; }
    }
    public class ResourceMaintainer<TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob>
        where TResource : BaseResource
        where TResourceMaintenanceError : BaseResourceMaintenanceError<TResource>, new()
        where TMaintenanceJob : BaseMaintenanceJob
        where TTenantMaintenanceJob : BaseTenantMaintenanceJob<TMaintenanceJob>
    {
        /// <summary>
        /// The number of unarchived errors at which a resource is flagged. The flag is set again on
        /// each later failure, and a success does not clear it.
        /// </summary>
        public const int ErrorThreshold = 10;
        private readonly ILogger logger;
        private readonly ISubscribeWebHook<TResource> subscribeWebHook;
        private readonly ITenantScopedMaintenanceJobsDb<
            TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob> tenantScopedDb;
        private readonly TenantMaintenanceJobLog jobLog;

        public ResourceMaintainer(ILogger logger,
            ISubscribeWebHook<TResource> subscribeWebHook,
            ITenantScopedMaintenanceJobsDb<
                TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob
            > tenantScopedDb,
            TenantMaintenanceJobLog jobLog)
        {
            this.logger = logger;
            this.subscribeWebHook = subscribeWebHook;
            this.tenantScopedDb = tenantScopedDb;
            this.jobLog = jobLog;
        }

        public async Task ProcessResource(BaseResource resource)
        {
            try
            {
                await subscribeWebHook.SubscribeWebHook(resource.ResourceUrl);
                // If archiving fails, the catch below treats the resource as failed: it is stored
                // as an error and not listed as updated.
                OnResourceMaintenanceSuccess(resource, tenantScopedDb);
                jobLog.UpdatedResources.Add(resource.ResourceUrl);
            }
            catch (Exception ex)
            {
                // Storing the error can fail too, e.g. with the database unavailable; that must not
                // keep the failure out of the job log or stop the run.
                try
                {
                    OnResourceMaintenanceError(ex, resource, tenantScopedDb);
                }
                catch (Exception storeEx)
                {
                    logger.LogError(storeEx,
                        "Failed to store the maintenance error for resource " + resource.ResourceUrl + ": " +
                        GetExceptionMessage(storeEx));
                }

                // Records ex.Message alone, while the log line below also includes the first inner
                // message.
                jobLog.FailedResources.Add(new FailedResource
                {
                    ResourceUrl = resource.ResourceUrl,
                    ExceptionMessage = ex.Message
                });
                logger.LogError(ex,
                    "Failed to renew webhook for resource " + resource.ResourceUrl + ": " +
                    GetExceptionMessage(ex));
            }
        }

        private static void OnResourceMaintenanceError(
            Exception ex,
            BaseResource resource,
            ITenantScopedMaintenanceJobsDb<
                TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob
            > db)
        {
            // Date is in UTC, and the message includes the first inner exception's message.
            var error = new TResourceMaintenanceError
            {
                Date = DateTime.UtcNow,
                ResourceId = resource.Id,
                Message = GetExceptionMessage(ex),
                StackTrace = ex.StackTrace
            };

            db.AddOrUpdateMaintenanceError(error);

            // The count is read after the new error has been handed to
            // AddOrUpdateMaintenanceError, so it includes that error once it is saved. With 9
            // earlier active errors, the 10th failure reaches the threshold and the flag is saved.
            var activeErrors = GetActiveErrors(resource, db);

            if (activeErrors.Length >= ErrorThreshold)
            {
                resource.HasReachedMaintenanceErrorThreshold = true;
                // Wait blocks the calling thread. A failed save surfaces as an AggregateException,
                // which ProcessResource's inner handler catches.
                db.GetMaintenanceDbContext()
                    .SaveChangesAsync()
                    .Wait();
            }
        }

        private static void OnResourceMaintenanceSuccess(
            BaseResource resource,
            ITenantScopedMaintenanceJobsDb<
                TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob
            > db)
        {
            var activeErrors = GetActiveErrors(resource, db);
            // With nothing to archive, no save is made.
            if (activeErrors.Length == 0)
            {
                return;
            }

            foreach (var error in activeErrors)
            {
                error.IsArchived = true;
            }

            // A failed save here surfaces as an AggregateException and sends ProcessResource down
            // its failure path.
            db.GetMaintenanceDbContext()
                .SaveChangesAsync()
                .Wait();
        }

        private static BaseResourceMaintenanceError<TResource>[] GetActiveErrors(
            BaseResource resource,
            ITenantScopedMaintenanceJobsDb<
                TResource, TResourceMaintenanceError, TMaintenanceJob, TTenantMaintenanceJob
            > db)
        {
            // Active means not archived. Archived errors stay in the table but no longer count
            // toward the threshold.
            return db.MaintenanceErrors.Where(
                    e => e.ResourceId == resource.Id && !e.IsArchived)
                .ToArray();
        }

        /// <summary>
        /// Adds only the first inner level, as in "Outer (Inner: Cause)"; deeper inner exceptions
        /// are dropped.
        /// </summary>
        private static string GetExceptionMessage(Exception ex)
        {
            return ex.InnerException == null
                ? ex.Message
                : $"{ex.Message} (Inner: {ex.InnerException.Message})";
        }
    }

    /// <summary>
    /// Collects the URLs of renewed resources and the failed resources with their messages across
    /// ProcessResource calls. Both lists start empty.
    /// </summary>
    public class TenantMaintenanceJobLog
    {
        public List<string> UpdatedResources { get; set; } = new List<string>();
        public List<FailedResource> FailedResources { get; set; } = new List<FailedResource>();
    }
}
