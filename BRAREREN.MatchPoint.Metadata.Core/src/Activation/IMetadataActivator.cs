/*
 * Declares the per-tenant service that assigns site URLs to config keys, tracks target and source
 * resources with their webhook subscriptions, and marks resources and their triggers as processed
 * by a job. MetadataApiActions.AddUrlAssignment uses GetUrlAssignments before and after a failed
 * add to find which URLs RollbackUrlAssignment must undo. The factory returns one activator for a
 * given tenant id.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using BRAREREN.MatchPoint.Metadata.Core.SharePoint;
using System.Threading.Tasks;
using Job = BRAREREN.MatchPoint.Metadata.Core.Jobs.Job;

namespace BRAREREN.MatchPoint.Metadata.Core.Activation
{
    public interface IMetadataActivator : ISubscribeWebHook<Resource>
    {
        Task<UrlAssignment> AddUrlAssignment(string url, string configKey);
        Task DeleteUrlAssignment(string key, string url);
        /// <summary>
        /// Called after a failed add with the URL of each assignment that add created.
        /// </summary>
        Task RollbackUrlAssignment(string url);

        Task<string[]> GetUrlAssignments(string configKey);

        Task<Resource> EnsureResource(int urlAssignmentId, IResourceMetadataHolder targetHolder, ResourceType resourceType, bool reRegisterWebHook = false);

        Task<Resource> MarkResourceAsProcessed(Job job, IResourceMetadataHolder targetHolder);

        Task EnsureAllTriggersAreMarkedAsProcessed(Job job);

        Task<Resource> UnsubscribeWebHook(string resourceUrl);
    }

    public interface IMetadataActivatorFactory
    {
        IMetadataActivator Create(string tenantId);
    }
}
