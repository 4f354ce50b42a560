/*
 * Represents a SharePoint list as a metadata holder that carries no values of its own. Reads,
 * field specs and writes all return empty results, and the parent is the web holder given at
 * construction. Its own work is supplying the list's change token from ChangeDetector and deciding
 * by list name whether the list is a configured target. It also has helpers that delete fields one
 * by one and choose folder-based processing.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.MetadataHolder
{
    public partial class ListMetadataHolder : IResourceMetadataHolder
    {
        public string Url { get; }


        private readonly List list;
        private readonly bool isOnPrem;
        /// <summary>
        /// Typed as IMetadataHolder, but the constructor only accepts a WebMetadataHolder.
        /// </summary>
        private readonly IMetadataHolder parent;


        public ListMetadataHolder(WebMetadataHolder parent, List list, bool isOnPrem = false)
        {
            this.parent = parent;
            this.list = list;
            this.isOnPrem = isOnPrem;
            // The list name used by IsAllowedTarget is taken from this normalized URL.
            Url = UrlUtil.Normalize(UrlUtil.GetAbsoluteListUrl(list));
        }
        
        public Task<IMetadataHolder> GetParent(IMetadataHolderFactory factory)
        {
            return Task.FromResult(parent);
        }

        public Task<MetadataValue[]> GetValues(string[] fieldNames)
        {
            // The list itself holds no field values here.
            return Task.FromResult(Array.Empty<MetadataValue>());
        }

        public Task<MetadataFieldSpec[]> GetFieldSpecs(IFieldsDefiner fieldsDefiner)
        {
            return Task.FromResult(Array.Empty<MetadataFieldSpec>());
        }

        public Task<string[]> SetValues(MetadataValue[] values)
        {
            // An empty result tells the caller nothing was written.
            return Task.FromResult(Array.Empty<string>());
        }

        public async Task<string> GetChangeToken()
        {
            return await ChangeDetector.GetChangeToken(list);
        }

        /// <summary>
        /// <c>true</c> if there are no configured targets or the list/library is in the configured target list.
        /// </summary>
        public bool IsAllowedTarget(List<TargetDefinition> configuredTargets)
        {
            if (configuredTargets is null || configuredTargets.Count == 0)
            {
                return true;
            }
            // Matching is by list name alone, using ordinal string equality, so targets on
            // different sites whose URLs give the same list name all match.
            var listName = UrlUtil.GetListNameFromUrl(Url);
            return configuredTargets.Select(t => UrlUtil.GetListNameFromUrl(t.Url)).ToArray().Contains(listName);
        }

        private static async Task RollbackFields(List<string> fieldNames, FieldCollection fields, ClientRuntimeContext ctx)
        {
            // Each field is deleted in its own round trip, so one failure, such as a missing
            // field, does not stop the remaining deletions.
            foreach (var field in fieldNames)
            {
                try
                {
                    fields.GetByInternalNameOrTitle(field).DeleteObject();
                    await ctx.ExecuteQueryAsync();
                }
                catch (Exception)
                {
                    // Ignore it
                }
            }
        }

        private bool ProcessAsFolder(string[] filters)
        {
            // Any filter rules out folder processing.
            if (HasFilters(filters))
            {
                return false;
            }
            // Without filters, folder processing applies when any content type ID starts with
            // "0x0101"; ContentTypes must already be loaded.
            return list.ContentTypes.Any(c => c.Id.StringValue.StartsWith("0x0101"));
        }

        private static bool HasFilters(string[] filters)
        {
            // Both null and an empty array count as no filters.
            return filters != null && filters.Any();
        }
    }
}
