/*
 * Runs one stored metadata job by its ID. It wires the SharePoint client factory, helper, change
 * detector and activator into a Runner and awaits its run. The scoped database and webhook
 * subscriber are shared between the activator and the Runner. Any exception that escapes the
 * Runner is logged here with the job ID and then rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.Context;
using Microsoft.SharePoint.Client;
using BRAREREN.MatchPoint.Metadata.Core.Activation;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Database;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint;
using BRAREREN.MatchPoint.Common.SharePoint;
using Newtonsoft.Json;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using Microsoft.Extensions.Logging;

namespace BRAREREN.MatchPoint.Metadata.Core.Jobs
{
    public static class MetadataJob
    {
        public static async Task Run(TenantScopedMetadataDb scopedDb, IClientContextFactory clientContextFactory,
            IWebHookSubscriber webHookSubscriber, ILogger logger, Job job, bool isOnPrem)
        {
            var factory = new SharePointMetadataHolderFactory(clientContextFactory, isOnPrem);
            var helper = new SharePointHelper(clientContextFactory);
            var detector = new ChangeDetector(clientContextFactory, helper);
            var activator = new MetadataActivator(scopedDb, factory, helper, webHookSubscriber, logger);
            
            var runner = new Runner(scopedDb, factory, helper, activator, detector, logger);
            try
            {
                await runner.Run(job.Id);
            }
            catch (Exception e)
            {
                // The Runner already turns most run failures into its result, so this mainly
                // catches a missing job or a failure while saving completion.
                logger.LogError(e, $"Failed to run job with ID {job.Id}: {e.Message}");
                throw;
            }
        }
    }
}
