/*
 * Static entry points that turn API requests into jobs, start them through IJobExecutor, and read
 * sites, resources, jobs and maintenance logs from the tenant-scoped database as payload objects.
 * Adding a site assignment starts a full job and rolls back what it created if anything fails.
 * RunJobAndGetResult starts a job and then polls the database until that job stores its result. A
 * webhook callback either echoes SharePoint's validation token or becomes jobs that are run one
 * after another.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Jobs.Maintenance;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Api.Payloads;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;
using Newtonsoft.Json;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.Api
{
    public static class MetadataApiActions
    {

        public static async Task<AddUrlAssignmentResult> AddUrlAssignment(IMetadataActivator metadataActivator, JobAdder jobAdder, IJobExecutor jobExecutor,
            string key, AddUrlAssignment addUrlAssignment)
        {
            // Any failure, including a failure to start the job, undoes the assignment this call
            // created, so no site stays assigned without its initial sync.
            var assignedBefore = await metadataActivator.GetUrlAssignments(key);
            try
            {
                // The returned assignment's ContainerUrl, not the raw requested URL, is what the
                // initial non-dry-run full job targets and what the result reports.
                var ass = await metadataActivator.AddUrlAssignment(addUrlAssignment.Url, key);
                await AddAndTriggerJob(jobAdder, jobExecutor, ass.ContainerUrl, false, JobMode.Full);
                return new AddUrlAssignmentResult
                {
                    ConfigKey = ass.Config.Key,
                    Url = ass.ContainerUrl,
                };
            }
            catch
            {
                // A refused add (invalid URL, site assigned to another config) created nothing, and
                // existing assignments stay untouched.
                foreach (var created in (await metadataActivator.GetUrlAssignments(key)).Except(assignedBefore))
                    await metadataActivator.RollbackUrlAssignment(created);
                // The original exception is rethrown after the rollback loop; if a rollback call
                // itself throws, that exception propagates instead.
                throw;
            }
        }

        /// <summary>
        /// Creates the job record first so it has an id, then hands that id to the executor; the id
        /// is returned so callers such as RunJobAndGetResult can look the job up afterwards.
        /// </summary>
        public static async Task<int> AddAndTriggerJob(JobAdder jobAdder, IJobExecutor jobExecutor, string url, bool isDryRun, JobMode jobMode)
        {
            var job = jobAdder.AddJob(url, jobMode, isDryRun);
            await jobExecutor.Run(job.Id);
            return job.Id;
        }

        /// <summary>
        /// Config is eager-loaded because ApiSite.FromUrlAssignment reads Config.Key on every
        /// assignment.
        /// </summary>
        public static async Task<ApiSite[]> GetApiSites(TenantScopedMetadataDb db)
        {
            var sites = await db.UrlAssignments.Query.Include(a => a.Config)
                .ToArrayAsync();

            return sites.Select(ApiSite.FromUrlAssignment).ToArray();
        }

        public static async Task<ApiResource[]> GetApiResources(ISharePointHelper spHelper, TenantScopedMetadataDb db, string url)
        {
            // The URL is normalized and reduced to its web URL before the exact string comparison
            // against the stored ContainerUrl.
            url = spHelper.GetWebUrl(UrlUtil.Normalize(url));

            // Triggers are loaded because ApiResource uses them for its count and for the
            // last-processed fallback.
            var resources = await db.Resources.Query.Where(r => r.UrlAssignment.ContainerUrl == url)
                .Include(r => r.Triggers)
                .ToArrayAsync();

            return resources.Select(ApiResource.FromResource).ToArray();
        }

        public static async Task<ApiJob[]> GetApiJobs(TenantScopedMetadataDb db, ISharePointHelper spHelper, string siteUrl)
        {
            // UrlAssignment.Config is included so ApiJob.FromJob can fill ConfigKey.
            var query = db.Jobs.Query.Include(j => j.UrlAssignment.Config);

            // A null or empty siteUrl applies no filter, so jobs of every site are listed.
            if (!string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = UrlUtil.Normalize(spHelper.GetWebUrl(siteUrl));
                query = query.Where(j => j.UrlAssignment.ContainerUrl == siteUrl);
            }

            // Only the 60 jobs with the highest ids are returned, read without change tracking.
            var jobs = await query.AsNoTracking()
                .OrderByDescending(j => j.Id).Take(60)
                .ToArrayAsync();

            return jobs.Select(ApiJob.FromJob).ToArray();
        }

        public static async Task<RunnerResult> GetRunnerResult(TenantScopedMetadataDb db, int id)
        {
            var job = await db.Jobs.Query.FirstOrDefaultAsync(j => j.Id == id);
            // Returns null when no job has that id or the job has no result yet.
            return GetRunnerResult(job);
        }

        public static async Task<RunnerResult> RunJobAndGetResult(TenantScopedMetadataDb db, string url, bool isDryRun, JobMode jobMode, 
            JobAdder jobAdder, IJobExecutor jobExecutor)
        {
            var jobId = await AddAndTriggerJob(jobAdder, jobExecutor, url, isDryRun, jobMode);

            // 100 polls with a 10 second pause after each unsuccessful one give about 1000
            // seconds, roughly 16.7 minutes, before the timeout exception.
            const int RETRIES = 100;
            for (int i = 0; i < RETRIES; i++)
            {
                // A job counts as finished only when CompletedDate is set and ResultJson is
                // non-empty; AsNoTracking makes each poll materialize current column values rather
                // than return an entity tracked by an earlier query.
                var job = await db.Jobs.Query.AsNoTracking().FirstOrDefaultAsync(j => j.Id == jobId && j.CompletedDate != null);

                if (job != null && !string.IsNullOrEmpty(job.ResultJson))
                    return GetRunnerResult(job);

                Thread.Sleep(10 * 1000);
            }

            throw new System.Exception("Job timed out. Either it is still running or it never started to run.");
        }

        private static RunnerResult GetRunnerResult(Job job)
        {
            // Returns null for a missing job or a job whose ResultJson is null, otherwise the
            // deserialized result.
            return job?.ResultJson == null ? null : JsonConvert.DeserializeObject<RunnerResult>(job.ResultJson);
        }

        public static async Task<string> HandleWebHookCallback(JobDispatcher jobDispatcher, IJobExecutor jobExecutor, string validationToken, string requestBody)
        {
            // A request carrying a validation token is a subscription check, answered by returning
            // the token unchanged.
            if (!string.IsNullOrEmpty(validationToken))
            {
                // SharePoint "This WebHook is valid."
                return validationToken;
            }

            // The body is expected to wrap the notifications in a Value collection; they are all
            // passed to the dispatcher in one call.
            var responseModel = JsonConvert.DeserializeObject<ResponseModel<NotificationModel>>(requestBody);
            var notifications = responseModel.Value.ToArray();

            var jobs = await jobDispatcher.CreateJobs(notifications);

            // Jobs run one after another; an exception from one run stops the remaining runs and
            // propagates to the caller.
            foreach (var job in jobs)
            {
                await jobExecutor.Run(job.Id);
            }

            return string.Empty;
        }

        public static async Task<ApiTenantMaintenanceJob[]> GetMaintenanceApiJobs(TenantScopedMetadataDb db)
        {
            // The 50 maintenance jobs with the latest CompletedDate are returned, read without
            // change tracking.
            var jobs = await db.MaintenanceJobs.Query
                .OrderByDescending(j => j.CompletedDate).Take(50)
                .AsNoTracking()
                .ToArrayAsync();

            return jobs.Select(ApiTenantMaintenanceJob.FromJob).ToArray();
        }

        public static async Task<TenantMaintenanceJobLog> GetMaintenanceApiJobLog(TenantScopedMetadataDb db, int jobId)
        {
            var job = await db.MaintenanceJobs.Query
                .FirstOrDefaultAsync(j => j.Id == jobId);

            // Null when no maintenance job has that id.
            return job?.Log;
        }
    }
}
