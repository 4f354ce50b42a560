/*
 * Runs one stored metadata-inheritance job. It loads the job, checks that the target is allowed,
 * optionally reads values from a source, and then walks the target's holder tree recursively,
 * ensuring fields and writing inherited values at each level. The public Run saves the start and
 * completion state on the job row and stores the RunnerResult on it as JSON. The private Run
 * builds the payload and, in incremental mode, limits the root's children to changed item IDs.
 * Inherit recurses once per holder, sharing a JobState whose processed-URL set stops any holder
 * being visited twice.
 */
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using System;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public class Runner
    {
        private readonly TenantScopedMetadataDb db;
        private readonly IMetadataHolderFactory factory;
        private readonly ISharePointHelper spHelper;
        private readonly IMetadataActivator metadataActivator;
        private readonly ChangeDetector changeDetector;
        private readonly ILogger logger;

        public Runner(TenantScopedMetadataDb db, IMetadataHolderFactory factory, ISharePointHelper spHelper, IMetadataActivator metadataActivator, ChangeDetector changeDetector, ILogger logger)
        {
            this.db = db;
            this.factory = factory;
            this.spHelper = spHelper;
            this.metadataActivator = metadataActivator;
            this.changeDetector = changeDetector;
            this.logger = logger;
        }

        public async Task<RunnerResult> Run(int jobId)
        {
            // The assignment, its config and the triggers are loaded eagerly because the result
            // and the run below read them.
            var job = await db.Jobs.Query.Include(j => j.UrlAssignment).Include(j => j.UrlAssignment.Config).Include(j => j.Triggers).FirstOrDefaultAsync(j => j.Id == jobId);
            if (job == null) throw new Exception($"Job with ID {jobId} does not exist.");
            // The start date is saved before any work, so it is recorded even when the run later
            // fails.
            job.StartedDate = DateTime.UtcNow;
            db.Jobs.AddOrUpdate(job);

            var result = new RunnerResult()
            {
                Id = job.Id,
                ConfigKey = job.UrlAssignment.Config.Key,
                IsDryRun = job.IsDryRun,
                Mode = job.JobMode,
                TargetUrl = job.TargetUrl,
            };

            // Exceptions from the run are turned into the result's message and flag rather than
            // thrown, so the completion fields below are still written.
            try
            {
                await this.Run(result, job);
            }
            catch (Exception ex)
            {
                result.Message = $"Exited with exception: {ex.Message}";
                result.HasException = true;
                logger.LogError(ex, result.Message);
            }

            // Triggers are marked as processed whether the run succeeded, failed or exited early.
            await metadataActivator.EnsureAllTriggersAreMarkedAsProcessed(job);

            // Log stays null when the run exited before Inherit (disallowed target, no source
            // values, no changes), which gives 0. Only child logs built by CreateError count as
            // failed.
            job.FailedItemsCount = result.FailedItemsCount = result.Log?.GetFailedItemsCount() ?? 0;
            job.HasException = result.HasException;
            job.ResultJson = JsonConvert.SerializeObject(result);
            job.CompletedDate = DateTime.UtcNow;
            db.Jobs.AddOrUpdate(job);

            return result;
        }

        private async Task Run(RunnerResult result, Job job)
        {
            var definition = job.UrlAssignment.Config.ToDefinition();

            var rootHolder = await factory.Create(job.TargetUrl);
            // If the root holder does not implement IResourceMetadataHolder, the cast gives null
            // and IsAllowedTarget lets it through.
            if (!IsAllowedTarget(rootHolder as IResourceMetadataHolder, definition))
            {
                result.HasException = true;
                result.Message = $"Exiting as '{rootHolder.Url}' is not an allowed target.";
                return;
            }


            // Without a source, the payload carries only the target definitions and no source
            // values.
            var payload = new MetadataPayload(definition.Targets);
            string[] filters = null;

            if (definition.Source != null)
            {
                var sourceHolder = await CreateSourceHolder(definition, job.TargetUrl);

                result.SourceUrl = sourceHolder.Url;

                var sourceValues = await sourceHolder.GetValues(definition.Source.Fields.GetFieldNames());
                result.SourceValues = sourceValues.Select(v => v.ToString()).ToArray();

                logger.LogInformation($"SourceUrl: {sourceHolder.Url}");
                LogValues("ValuesOnSource", sourceValues);

                // In a dry run, an empty source does not stop the run, so the walk still logs what
                // would be written.
                if (!job.IsDryRun && sourceValues.Length == 0)
                {
                    result.Message = "Exiting as there are no values on source.";
                    return;
                }

                var specs = await sourceHolder.GetFieldSpecs(definition.Source);
                // definition.Source is non-null inside this branch, so the fallback to an empty
                // array never applies here.
                payload = new MetadataPayload(definition.Targets, definition.Source?.Fields ?? Array.Empty<MetadataFieldDefinition>(), specs, sourceValues);
            }

            if (job.JobMode == JobMode.Incremental)
            {
                // only run on the root url
                var resource = job.UrlAssignment.Resources.FirstOrDefault(r => r.ResourceUrl == rootHolder.Url);

                // Incremental runs need the root URL to be registered as a resource of the
                // assignment, because its stored change token drives change detection.
                if (resource == null)
                {
                    result.Message = $"Resource with URL '{rootHolder.Url}' is not registered.";
                    result.HasException = true;
                    return;
                }

                var items = await changeDetector.GetChangedItems(rootHolder.Url, resource.ChangeToken);
                if (items.Count == 0)
                {
                    result.Message = "No changes detected.";
                    return;
                }

                result.Message = $"Has changes for item IDs {string.Join(", ", items.Keys)}";

                // The changed item IDs become string filters, which are applied only to the root's
                // children.
                filters = items.Keys.Select(i => i.ToString()).ToArray();
            }
            
            // A fresh JobState per run means the set of processed URLs starts empty.
            result.Log = await Inherit(new JobState()
            {
                Job = job,
                MetadataDefinition = definition,
            }, rootHolder, payload, filters);
        }

        private static bool IsAllowedTarget(IResourceMetadataHolder holder, MetadataDefinition definition)
        {
            return holder == null || holder.IsAllowedTarget(definition.Targets);
        }

        /// <summary>
        /// A Url source needs a non-empty Url, a Workspace source is resolved from the job's target
        /// URL, and a Config source reads values from the definition itself. Any other SourceType
        /// throws.
        /// </summary>
        private async Task<IMetadataHolder> CreateSourceHolder(MetadataDefinition def, string jobTargetUrl)
        {
            var sourceDefinition = def.Source;
            switch (sourceDefinition.SourceType)
            {
                case SourceType.Url:
                    if (string.IsNullOrEmpty(sourceDefinition.Url)) throw new Exception("Invalid SourceDefinition, 'Url' must be specified.");
                    return await factory.Create(sourceDefinition.Url);
                case SourceType.Workspace:
                    var url = await spHelper.GetWorkspaceUrl(jobTargetUrl);
                    return await factory.Create(url);
                case SourceType.Config:
                    return new ConfigMetadataHolder(def);
            }
            throw new Exception($"Method {nameof(CreateSourceHolder)} not supported for {nameof(SourceDefinition.SourceType)} '{sourceDefinition.SourceType}'.");
        }

        /// <summary>
        /// Processes one holder and then its children depth-first, returning a log tree that
        /// mirrors the visited holders. An exception from writing this holder's values propagates
        /// to the caller.
        /// </summary>
        private async Task<RunnerItemLog> Inherit(JobState jobState, IMetadataHolder target, MetadataPayload payload, string[] filters = null)
        {
            logger.LogInformation($"Processing {target.Url} ({target.GetType().Name})");
            var watch = Stopwatch.StartNew();

            var log = RunnerItemLog.Create(target, filters);
            // Guards against visiting the same URL twice within one run, for example when two
            // paths lead to one holder.
            if (jobState.ProcessedUrls.Contains(target.Url))
            {
                log.Message = "Skipping as already processed.";
                return log;
            }
            jobState.ProcessedUrls.Add(target.Url);

            if (!jobState.Job.IsDryRun)
            {
                // The target is recorded as a resource of the assignment only outside dry runs.
                await metadataActivator.EnsureResource(jobState.Job.UrlAssignment.Id, target as IResourceMetadataHolder, ResourceType.Target);
            }

            var containerUrl = jobState.Job.UrlAssignment.ContainerUrl;

            // Target definitions for this holder are added before writing, and the returned
            // payload replaces the local one for this level.
            payload = payload.AddDefinitionsFromTargets(containerUrl, target.Url);

            await WriteValuesRetry(target, payload, jobState.Job, log);


            // Filters narrow only this call; the recursion below passes null, so deeper levels are
            // not filtered.
            var children = await target.GetChildHolders(jobState.MetadataDefinition, filters);
            if (children.Length > 0)
            {
                // This holder's own values are added after writing, so its children inherit them.
                payload = await payload.AddValuesFromTargets(containerUrl, target);

                foreach (var child in children)
                {
                    // Each child has its own try block, so one failing child is logged as a failed
                    // entry and its siblings still run.
                    try
                    {
                        var childPayload = payload;

                        // In incremental mode each child also takes values from its own parent,
                        // which is resolved through the factory.
                        if (jobState.Job.JobMode == JobMode.Incremental)
                        {
                            var childParent = await child.GetParent(factory);
                            childPayload = await childPayload.AddValuesFromTargets(containerUrl, childParent);
                        }

                        var childLog = await Inherit(jobState, child, childPayload, null);
                        log.Children.Add(childLog);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Failed to process {child.GetType().Name} '{child.Url}': {ex.Message}");
                        log.Children.Add(RunnerItemLog.CreateError(child, filters, ex));
                    }
                }
            }

            if (!jobState.Job.IsDryRun)
            {
                // The holder is marked as processed only after all its children are done. It is
                // skipped if writing its values threw.
                await metadataActivator.MarkResourceAsProcessed(jobState.Job, target as IResourceMetadataHolder);
            }

            log.ElapsedMs = watch.ElapsedMilliseconds;
            return log;
        }

        /// <summary>
        /// Retries with a linear delay of count × 500 ms: 0, 500, 1000, 1500 and 2000 ms for counts
        /// 0 to 4. A failure at count 5 is rethrown, so there are at most six attempts.
        /// </summary>
        private async Task WriteValuesRetry(IMetadataHolder target, MetadataPayload payload, Job job, RunnerItemLog log, int count = 0)
        {
            if (!payload.HasValues) return;

            try
            {
                await EnsureValues(target, payload, job, log);
            }
            catch (Exception ex)
            {
                if (count >= 5)
                {
                    logger.LogError(ex, $"Failed to ensure values for '{target.Url}' after {count} retries, will give up.");
                    throw;
                }
                var time = count * 500;
                logger.LogError(ex, $"Failed to ensure values for '{target.Url}', will retry in {time}ms.");
                Thread.Sleep(time);
                // The holder is rebuilt from its URL before each retry instead of reusing the one
                // that failed.
                target = await factory.Create(target.Url);
                await WriteValuesRetry(target, payload, job, log, count + 1);
            }
        }

        /// <summary>
        /// Computes the values that differ for this target and logs them. In a dry run it stops
        /// there; otherwise it ensures fields first and then sets the values.
        /// </summary>
        private async Task EnsureValues(IMetadataHolder target, MetadataPayload payload, Job job, RunnerItemLog log)
        {
            var valuesToWrite = await payload.GetValuesToWrite(target);
            LogValues("ValuesToWrite", valuesToWrite);

            if (job.IsDryRun || valuesToWrite.Length == 0) return;

            try
            {
                var fields = await target.EnsureFields(payload);
                if (fields?.Length > 0) log.EnsuredFields = String.Join(", ", fields);
            }
            catch (Exception ex)
            {
                var message = $"Failed to ensure fields on '{target.Url}': {ex.Message}";
                logger.LogError(ex, message);
                // Both failure paths are rethrown with the target URL in the message, so
                // WriteValuesRetry catches them and retries.
                throw new Exception(message, ex);
            }

            try
            {
                var values = await target.SetValues(valuesToWrite);
                if (values?.Length > 0) log.UpdatedValues = String.Join(", ", values);
            }
            catch (Exception ex)
            {
                var message = $"Failed to write values on '{target.Url}': {ex.Message}";
                logger.LogError(ex, message);
                throw new Exception(message, ex);
            }
        }

        private void LogValues(string prefix, MetadataValue[] currentValues)
        {
            logger.LogInformation($"{prefix}: {string.Join(", ", currentValues.AsStrings())}");
        }

    }
}
