using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.MetadataHolder
{
    public partial class ListMetadataHolder
    {
        /// <summary>
        /// With filters (item IDs) only those items are returned, each without a parent so that it
        /// resolves its own folder. A library is walked folder by folder from its root folder; any
        /// other list returns all its items.
        /// </summary>
        public async Task<IMetadataHolder[]> GetChildHolders(MetadataDefinition definition, string[] filters = null)
        {
            if (ProcessAsFolder(filters))
            {
                return await ListItemMetadataHolder.GetChildHoldersFromFolder(this, list.RootFolder, null, isOnPrem);
            }

            var hasFilters = HasFilters(filters);
            var items = list.GetItems(hasFilters ? SharePointHelper.CreateGetItemsByIdQuery(filters) : CamlQuery.CreateAllItemsQuery());
            list.Context.Load(items);
            await list.Context.ExecuteQueryAsync();

            return items
                .Select(i => (IMetadataHolder)new ListItemMetadataHolder(hasFilters ? null : this, i, isOnPrem))
                .ToArray();
        }

        /// <summary>
        /// Creates the payload's fields that the list lacks: from the source field's schema when the
        /// spec carries one, otherwise from its type. If one fails, the fields created so far are
        /// removed again. Returns the names of the created fields.
        /// </summary>
        public async Task<string[]> EnsureFields(MetadataPayload payload)
        {
            var ctx = list.Context;
            var fields = list.Fields;
            ctx.Load(fields);
            await ctx.ExecuteQueryAsync();

            var existing = fields.Select(f => f.InternalName).ToArray();
            var created = new List<string>();
            try
            {
                foreach (var spec in payload.GetFieldSpecs().Where(s => !existing.Contains(s.FieldName)))
                {
                    created.Add(spec.FieldName);
                    if (spec.FieldType == null && !string.IsNullOrEmpty(spec.SchemaXml))
                    {
                        FieldHelper.EnsureField(spec.FieldName, fields, () => spec.SchemaXml, false, spec.Label);
                    }
                    else
                    {
                        FieldHelper.EnsureField(fields, spec);
                    }
                    await ctx.ExecuteQueryAsync();
                }
            }
            catch (Exception)
            {
                await RollbackFields(created, fields, ctx);
                throw;
            }

            return created.ToArray();
        }
    }
}
