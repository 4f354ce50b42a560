/*
 * Turns incoming web hook notifications into jobs across tenants, using a database context that is
 * not scoped to one tenant. The web hook processor builds the triggers, each trigger becomes its
 * own job with the tenant read from the notification matching the trigger's resource, and all jobs
 * are saved together in one call.
 */
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public class JobDispatcher
    {
        private readonly MetadataDbContext unscopedDb;
        private readonly Func<string, ISharePointHelper> spHelperFactory;
        private readonly IWebHookProcessor webHookProcessor;

        public JobDispatcher(
            MetadataDbContext unscopedDb,
            Func<string, ISharePointHelper> spHelperFactory,
            IWebHookProcessor webHookProcessor)
        {
            this.unscopedDb = unscopedDb;
            this.spHelperFactory = spHelperFactory;
            this.webHookProcessor = webHookProcessor;
        }

        public async Task<Job[]> CreateJobs(params NotificationModel[] notifications)
        {
            var nextJobs = new List<Job>();

            foreach (var trigger in await webHookProcessor.CreateTriggers(notifications))
            {
                // A notification matches when its resource id equals the trigger's and its client
                // state is either the resource URL or its unique id; First throws if none matches.
                string tenantId = notifications.First(n => n.Resource == trigger.Resource.ResourceId && 
                    (n.ClientState == trigger.Resource.ResourceUrl || 
                    n.ClientState == trigger.Resource.ResourceUniqueId)).TenantId;

                Job job = CreateJob(trigger, tenantId);
                
                nextJobs.Add(job);
            }

            // When no triggers come back nothing is saved and an empty array is returned.
            if (nextJobs.Count > 0)
            {
                // Dirty fix for https://entityframework.codeplex.com/workitem/864
                foreach (var trigger in nextJobs.SelectMany(j => j.Triggers))
                {
                    // Needed for FK to work
                    unscopedDb.Entry(trigger).State = System.Data.Entity.EntityState.Modified;
                    unscopedDb.Entry(trigger.Resource).State = System.Data.Entity.EntityState.Modified;
                }

                // With the triggers and their resources already set to Modified, AddRange does not
                // insert them again as new rows alongside the jobs.
                unscopedDb.Jobs.AddRange(nextJobs);
                await unscopedDb.SaveChangesAsync();
            }

            return nextJobs.ToArray();
        }

        /// <summary>
        /// Source changes start a full job over the web that holds the source, while target changes
        /// start an incremental job on the changed resource itself. Example: a Source resource at a
        /// site's "Lists/Site Metadata" yields a Full job whose TargetUrl is the web URL GetWebUrl
        /// returns for that list.
        /// </summary>
        private Job CreateJob(ResourceTrigger trigger, string tenantId)
        {
            JobMode jobMode;
            string jobTargetUrl;

            Resource resource = trigger.Resource;

            if (resource.ResourceType == ResourceType.Source)
            {
                jobMode = JobMode.Full;
                jobTargetUrl = spHelperFactory(tenantId).GetWebUrl(resource.ResourceUrl);
            }
            else
            {
                jobMode = JobMode.Incremental;
                jobTargetUrl = resource.ResourceUrl;
            }

            // TenantId comes from the resource; the notification's tenant id only selects the
            // SharePoint helper.
            return new Job
            {
                TenantId = resource.TenantId,
                UrlAssignmentId = resource.UrlAssignmentId,
                JobMode = jobMode,
                TargetUrl = jobTargetUrl,
                Triggers = new List<ResourceTrigger> { trigger }
            };
        }
    }
}
