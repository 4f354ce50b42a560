/*
 * Binds SharePoint container URLs to metadata configs and keeps the lists or sites they watch
 * registered as resources with web hooks, all through one tenant-scoped database. AddUrlAssignment
 * reduces a URL to its web, stores the assignment, then ensures one Source resource (the workspace
 * "Site Metadata" list or an explicit URL) and one Target resource per definition target, leaving
 * the subscribing to ResourceHelper. Deletion and rollback unsubscribe each resource first, then
 * either mark the assignment deleted or remove it with its resources. During job runs,
 * MarkResourceAsProcessed and EnsureAllTriggersAreMarkedAsProcessed record change tokens and stamp
 * triggers with a processing time.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.Logging;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Job = BRAREREN.MatchPoint.Metadata.Core.Jobs.Job;

namespace BRAREREN.MatchPoint.Metadata.Core.Activation
{
    public class MetadataActivator : IMetadataActivator, ISubscribeWebHook<Resource>
    {
        /// <summary>
        /// Shared by every lookup and write in this class, so resources, assignments and triggers
        /// are all read and changed through the same instance.
        /// </summary>
        private readonly TenantScopedMetadataDb db;
        private readonly IMetadataHolderFactory metadataHolderFactory;
        private readonly ISharePointHelper spHelper;
        private readonly IWebHookSubscriber webHookSubscriber;
        private readonly ILogger logger;

        public MetadataActivator(TenantScopedMetadataDb db, 
            IMetadataHolderFactory metadataHolderFactory, 
            ISharePointHelper spHelper, 
            IWebHookSubscriber webHookSubscriber, 
            ILogger logger)
        {
            this.db = db;
            this.metadataHolderFactory = metadataHolderFactory;
            this.spHelper = spHelper;
            this.webHookSubscriber = webHookSubscriber;
            this.logger = logger;
        }

        /// <summary>
        /// Repeating the call with the same key returns the existing row unchanged, while a URL
        /// already bound to another key throws. Any URL inside a web is first reduced to that web
        /// by GetWebUrl and normalized, so stored and queried URLs share one form.
        /// </summary>
        public async Task<UrlAssignment> AddUrlAssignment(string url, string configKey)
        {
            // Only absolute http or https URLs pass; relative URLs or other schemes such as ftp
            // throw before SharePoint is contacted.
            if (IsInvalidUrl(url))
            {
                throw new ArgumentException($"'{url}' is an invalid URL", nameof(url));
            }

            url = UrlUtil.Normalize(spHelper.GetWebUrl(url));


            UrlAssignment ass = await db.UrlAssignments.Query
                .Include(u => u.Config)
                .FirstOrDefaultAsync(a => a.ContainerUrl == url);
            
            if (ass != null)
            {

                if (ass.Config.Key == configKey)
                {
                    return ass; // already assigned
                }

                throw new Exception($"Cannot register URL '{url}' for config with key '{configKey}' as it is already assigned to '{ass.Config.Key}'.");
            }

            MetadataConfig config = await db.Configs.Query.FirstOrDefaultAsync(c => c.Key == configKey);

            if (config == null)
            {
                throw new Exception($"Cannot register URL '{url}' for config with key '{configKey}' as config does not exist.");
            }

            // The assignment is added before any resource because every resource below is keyed by
            // ass.Id.
            ass = db.UrlAssignments.AddOrUpdate(new UrlAssignment
            {
                ContainerUrl = url,
                ConfigId = config.Id
            });

            MetadataDefinition definition = config.ToDefinition();

            // A config without a definition gets a bare assignment with no resources or web hooks.
            if (definition == null)
            {
                return ass;
            }

            // Without a source type no Source resource is created, and only targets are handled.
            if (definition.Source?.SourceType != null)
            {
                switch (definition.Source.SourceType)
                {
                    case SourceType.Workspace:
                        // Workspace sources always watch the fixed "Lists/Site Metadata" list
                        // under the container.
                        await RegisterWorkspaceListResource(url, ass);
                        break;

                    case SourceType.Url:
                        if (string.IsNullOrEmpty(definition.Source.Url))
                        {
                            throw new Exception("Url must be specified on Source when using SourceType Url");
                        }
                        IMetadataHolder source = await metadataHolderFactory.Create(definition.Source.Url);
                        // If the holder is not an IResourceMetadataHolder the cast yields null,
                        // and EnsureResource then returns null without registering anything.
                        await EnsureResource(ass.Id, source as IResourceMetadataHolder, ResourceType.Source);
                        break;
                }
            }

            if (definition.Targets.Count == 0)
            {
                return ass;
            }

            foreach (var targetDefinition in definition.Targets)
            {
                // Each target URL is combined with the container URL, so targets are given
                // relative to the container.
                var holder = await metadataHolderFactory.Create(UrlUtil.Combine(url, targetDefinition.Url));
                await EnsureResource(ass.Id, holder as IResourceMetadataHolder, ResourceType.Target);
            }

            // Reloaded with Resources included so the caller sees the resources ensured above; the
            // earlier returns hand back the assignment without this reload.
            return await db.UrlAssignments.Query
                .Include(u => u.Resources)
                .SingleAsync(u => u.Id == ass.Id);
        }

        /// <summary>
        /// Soft removal: web hooks of every resource are dropped, but the assignment is only marked
        /// as deleted and its resource rows are not removed here, unlike RollbackUrlAssignment.
        /// </summary>
        public async Task DeleteUrlAssignment(string key, string url)
        {
            UrlAssignment ass = await GetUrlAssignment(url);
            // An assignment of another config is not this key's to delete.
            if (ass == null || ass.Config.Key != key)
            {
                return;
            }

            foreach (var resource in ass.Resources.ToArray())
            {
                await UnsubscribeWebHook(url, resource);
            }

            db.UrlAssignments.MarkAsDeleted(ass);
        }

        /// <summary>
        /// Unlike DeleteUrlAssignment, no config key is checked, and each resource and the
        /// assignment itself are removed rather than marked.
        /// </summary>
        public async Task RollbackUrlAssignment(string url)
        {
            UrlAssignment ass = await GetUrlAssignment(url);
            if (ass == null)
            {
                return;
            }

            // ToArray takes a snapshot, because removing resources can change ass.Resources while
            // it is being walked.
            foreach (var resource in ass.Resources.ToArray())
            {
                await UnsubscribeWebHook(url, resource);
                db.Resources.Remove(resource);
            }

            db.UrlAssignments.Remove(ass);
        }

        /// <summary>
        /// Returns the stored normalized container URLs; an unknown key yields an empty array.
        /// </summary>
        public async Task<string[]> GetUrlAssignments(string configKey)
        {
            return await db.UrlAssignments.Query
                .Where(a => a.Config.Key == configKey)
                .Select(a => a.ContainerUrl)
                .ToArrayAsync();
        }

        /// <summary>
        /// Looks up any resource already stored for this assignment and holder URL and hands it, or
        /// null, to ResourceHelper together with a way to build a new row. reRegisterWebHook is
        /// true only when called from SubscribeWebHook.
        /// </summary>
        public async Task<Resource> EnsureResource(int urlAssignmentId, IResourceMetadataHolder targetHolder, ResourceType resourceType, bool reRegisterWebHook = false)
        {
            if (targetHolder == null) return null;

            Resource resource = await GetResource(urlAssignmentId, targetHolder);

            // Lets ResourceHelper build a row carrying this assignment and type when it needs one.
            Resource NewResource()
            {
                return new Resource
                {
                    UrlAssignmentId = urlAssignmentId,
                    ResourceType = resourceType
                };
            }

            return await ResourceHelper.EnsureResource(logger, webHookSubscriber, spHelper, db.Resources, resource, NewResource, targetHolder.Url, reRegisterWebHook);
        }

        /// <summary>
        /// Stores the holder's current change token and the job on its resource, stamps each
        /// trigger of the job with the same UTC time, and saves at once. Throws if no resource was
        /// ensured for this holder under the job's assignment.
        /// </summary>
        public async Task<Resource> MarkResourceAsProcessed(Job job, IResourceMetadataHolder targetHolder)
        {
            if (targetHolder == null) return null;

            Resource resource = await GetResource(job.UrlAssignmentId, targetHolder);

            if (resource is null)
            {
                throw new Exception($"Cannot update an inexistent Resource (URL: {targetHolder.Url})"); 
            }

            DateTime processedDate = GetDateTimeNow();
            resource.ChangeToken = await targetHolder.GetChangeToken();
            resource.LastProcessedOn = processedDate;
            resource.LastProcessedJobId = job.Id;

            foreach (var trigger in job.Triggers)
            {
                trigger.ProcessedOn = processedDate;
            }

            db.SaveChanges();

            return resource;
        }

        /// <summary>
        /// Catches triggers that MarkResourceAsProcessed did not reach by querying the job's
        /// triggers whose ProcessedOn is still null; unlike that method it does not call
        /// SaveChanges itself.
        /// </summary>
        public async Task EnsureAllTriggersAreMarkedAsProcessed(Job job)
        {
            DateTime now = GetDateTimeNow();

            var unprocessedTriggers = await db.ResourceTriggers.Query
                .Where(t => t.JobId == job.Id && t.ProcessedOn == null).ToArrayAsync();

            foreach (var trigger in unprocessedTriggers)
            {
                trigger.ProcessedOn = now;
                db.ResourceTriggers.AddOrUpdate(trigger);
            }
        }

        /// <summary>
        /// Forces a new web hook registration for a known resource, keeping its assignment and
        /// type; an unknown URL throws inside GetResource.
        /// </summary>
        public async Task<Resource> SubscribeWebHook(string resourceUrl)
        {
            Resource resource = await GetResource(resourceUrl);
            IMetadataHolder targetHolder = await metadataHolderFactory.Create(resourceUrl);
            return await EnsureResource(resource.UrlAssignmentId, targetHolder as IResourceMetadataHolder, resource.ResourceType, true);
        }

        /// <summary>
        /// Passes updateDb as true, whereas the deletion paths above pass false.
        /// </summary>
        public async Task<Resource> UnsubscribeWebHook(string resourceUrl)
        {
            Resource resource = await GetResource(resourceUrl);
            return await UnsubscribeWebHook(resource.UrlAssignment.ContainerUrl, resource, true);
        }

        private async Task<Resource> UnsubscribeWebHook(string siteUrl, Resource resource, bool updateDb = false)
        {
            return await ResourceHelper.UnsubscribeWebHook(logger, webHookSubscriber, db.Resources, resource, siteUrl, updateDb);
        }

        private async Task<Resource> GetResource(int urlAssignmentId, IMetadataHolder targetHolder)
        {
            // Compares the holder URL as given, without normalizing it, while GetResource(string)
            // normalizes first.
            return await db.Resources.Query.FirstOrDefaultAsync(r => r.UrlAssignmentId == urlAssignmentId && r.ResourceUrl == targetHolder.Url);
        }

        private async Task<Resource> GetResource(string resourceUrl)
        {
            resourceUrl = UrlUtil.Normalize(resourceUrl);

            // UrlAssignment is included because UnsubscribeWebHook(string) reads its ContainerUrl.
            var resource = await db.Resources.Query
                .Include(r => r.UrlAssignment)
                .FirstOrDefaultAsync(x => x.ResourceUrl == resourceUrl);
            
            if (resource is null)
            {
                throw new Exception($"Resource with URL '{resourceUrl}' is not known or deleted.");
            }

            return resource;
        }

        private async Task RegisterWorkspaceListResource(string url, UrlAssignment ass)
        {
            try
            {
                string workspaceSiteMetadataListUrl = UrlUtil.Combine(url, "Lists/Site Metadata");

                IMetadataHolder source = await metadataHolderFactory.Create(workspaceSiteMetadataListUrl);

                await EnsureResource(ass.Id, source as IResourceMetadataHolder, ResourceType.Source);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with the site URL, keeping only the inner exception's
                // message.
                throw new Exception($"Cannot register resource for workspace list on site with URL '{url}': {ex.Message}");
            }
        }

        private async Task<UrlAssignment> GetUrlAssignment(string url)
        {
            // Same reduction to the web and normalization as AddUrlAssignment, so lookups match
            // the stored ContainerUrl.
            string normalizedUrl = UrlUtil.Normalize(spHelper.GetWebUrl(url));

            return await db.UrlAssignments.Query
                .Include(u => u.Config)
                .Include(u => u.Resources)
                .FirstOrDefaultAsync(a => a.ContainerUrl == normalizedUrl);
        }

        private static bool IsInvalidUrl(string url)
        {
            return !Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Single source for timestamps in this class, always in UTC.
        /// </summary>
        private static DateTime GetDateTimeNow()
        {
            return DateTime.UtcNow;
        }
    }
}
