/*
 * Represents a SharePoint web as a metadata holder whose only role is to supply its lists as
 * children. The URL is normalized once in the constructor. There is no parent, and values, field
 * specs, field creation and writes all return empty arrays. GetChildHolders loads the lists of the
 * context's web and keeps some of them. It wraps each kept list in a ListMetadataHolder given this
 * holder and the on-premises flag.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.MetadataHolder
{
    public class WebMetadataHolder : IMetadataHolder
    {
        private readonly ClientContext ctx;
        private readonly bool isOnPrem;

        public string Url { get; }

        public WebMetadataHolder(ClientContext ctx, string url, bool isOnPrem)
        {
            this.ctx = ctx;
            this.isOnPrem = isOnPrem;
            Url = UrlUtil.Normalize(url);
        }

        public Task<IMetadataHolder> GetParent(IMetadataHolderFactory factory)
        {
            return Task.FromResult<IMetadataHolder>(null);
        }

        /// <summary>
        /// Loads the web's lists with their common properties and keeps those that FilterLists
        /// admits; the filter is compiled and applied in memory. Filters name items, so they are not
        /// used at web level.
        /// </summary>
        public async Task<IMetadataHolder[]> GetChildHolders(MetadataDefinition definition, string[] filters = null)
        {
            var lists = ctx.Web.Lists;
            ctx.Load(lists);
            // The first round trip fills the collection so it can be enumerated. A single
            // ExecuteQueryAsync then follows all the LoadCommonProps calls, so what they queue is
            // sent together.
            await ctx.ExecuteQueryAsync();

            foreach (var list in lists)
            {
                list.LoadCommonProps(ctx);
            }
            await ctx.ExecuteQueryAsync();

            return lists
                .Where(FilterLists(definition).Compile())
                .Select(l => (IMetadataHolder)new ListMetadataHolder(this, l, isOnPrem))
                .ToArray();
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Interface type. May be implemented in the future.")]
        public Task<MetadataValue[]> GetValues(string[] fieldNames)
        {
            return Task.FromResult(Array.Empty<MetadataValue>());
        }

        /// <summary>
        /// Root folder names compared without regard to case. They are applied only when the
        /// definition has no targets.
        /// </summary>
        private static readonly string[] listsToExclude = new[]
        {
            "users", "wp", "theme", "TaxonomyHiddenList", "masterpage", "SiteAssets", "Style Library", "solutions"
        };

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Interface type. May be implemented in the future.")]
        public Task<MetadataFieldSpec[]> GetFieldSpecs(IFieldsDefiner fieldsDefiner)
        {
            return Task.FromResult(Array.Empty<MetadataFieldSpec>());
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Interface type. May be implemented in the future.")]
        public Task<string[]> EnsureFields(MetadataPayload payload)
        {
            return Task.FromResult(Array.Empty<string>());
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Interface type. May be implemented in the future.")]
        public Task<string[]> SetValues(MetadataValue[] values)
        {
            return Task.FromResult(Array.Empty<string>());
        }

        private static Expression<Func<List, bool>> FilterLists(MetadataDefinition definition)
        {
            // With no targets, every list except the excluded ones is kept. Any target switches to
            // an allow list, and the exclusion names are then not applied.
            if (definition.Targets == null || definition.Targets.Count <= 0)
            {
                return FilterAllLists;
            }

            return FilterDefinitionLists(definition);
        }

        private static Expression<Func<List, bool>> FilterAllLists => l => listsToExclude.All(e => !string.Equals(l.RootFolder.Name, e, StringComparison.InvariantCultureIgnoreCase));

        /// <summary>
        /// Each top-level target URL is reduced to a list name and compared with the root folder
        /// name, ignoring case. Nested targets are not read.
        /// </summary>
        private static Expression<Func<List, bool>> FilterDefinitionLists(MetadataDefinition definition) =>
            l => definition.Targets.Select(t => UrlUtil.GetListNameFromUrl(t.Url)).Any(e => string.Equals(l.RootFolder.Name, e, StringComparison.InvariantCultureIgnoreCase));
    }
}
