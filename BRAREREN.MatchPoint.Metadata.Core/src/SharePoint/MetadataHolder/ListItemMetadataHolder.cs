/*
 * Wraps one SharePoint list item as a metadata holder that reads field values, decides which
 * configured values differ from what is stored, and writes only those. SetValues first reads the
 * current values. It then asks GetValueToWrite about each value, and for multi-value fields that
 * method defers to MultiValueMetadataInfo. Each change is written and queued with SystemUpdate.
 * The item also keeps a record of the multi-value entries written, and on-prem files at a major
 * version are published again. Everything queued is sent with ExecuteQueryAsync. The parent is
 * either the holder passed in or one the factory builds from the item's folder path.
 */
using BRAREREN.MatchPoint.Common;
using BRAREREN.MatchPoint.Common.SharePoint;
using BRAREREN.MatchPoint.Metadata.Core.Config;
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.MetadataHolder
{
    public partial class ListItemMetadataHolder : IMetadataHolder
    {
        /// <summary>
        /// Runs SPFix.Taxonomy once, before the first use of this type.
        /// </summary>
        static ListItemMetadataHolder()
        {
            SPFix.Taxonomy();
        }

        public string Url { get; }

        /// <summary>
        /// May be null, in which case GetParent resolves the parent through the factory instead.
        /// </summary>
        private readonly IMetadataHolder parent;
        private readonly bool isOnPrem;
        protected readonly ListItem Item;


        public ListItemMetadataHolder(IMetadataHolder parent, ListItem item, bool isOnPrem = false)
        {
            this.parent = parent;
            this.isOnPrem = isOnPrem;
            Item = item;
            Url = UrlUtil.Normalize(SharePointHelper.GetAbsoluteItemUrl(item));
        }

        public async Task<IMetadataHolder> GetParent(IMetadataHolderFactory factory)
        {
            if (parent != null)
            {
                return parent;
            }

            // FileDirRef holds the item's parent folder path, which is joined to the root URL
            // derived from Url so the factory can build a holder for that folder.
            var parentUrl = UrlUtil.Combine(Util.GetRootUrl(Url), Item["FileDirRef"] as string);
            return await factory.Create(parentUrl);
        }

        public virtual async Task<IMetadataHolder[]> GetChildHolders(MetadataDefinition definition, string[] filters)
        {
            if (SharePointMetadataHolderFactory.IsFolder(Item))
            {
                // The folder has to be loaded and the query executed before it is handed on,
                // because its properties are read from it.
                Item.Context.Load(Item.Folder);
                await Item.Context.ExecuteQueryAsync();
                return await GetChildHoldersFromFolder(this, Item.Folder, Item, isOnPrem);
            }
            else
            {
                // An item that is not a folder has no child holders.
                return Array.Empty<IMetadataHolder>();
            }
        }

        public async Task<MetadataValue[]> GetValues(string[] fieldNames)
        {
            // Only fields that are both in the loaded FieldValues and named in fieldNames are
            // returned, so a requested name with no loaded value is simply absent from the result.
            return Item.FieldValues
                .Where(v => fieldNames.Contains(v.Key))
                .Select(v =>
                {
                    return MetadataValue.Create(v.Key, v.Value, FieldInfoCache.Get(Item, v.Key, false).FieldType);
                }).ToArray();
        }

        public Task<string[]> EnsureFields(MetadataPayload payload)
        {
            // Items create no fields; the empty array means nothing was ensured.
            return Task.FromResult(Array.Empty<string>());
        }

        public async Task<string[]> SetValues(MetadataValue[] values)
        {
            // An empty input returns before any server round trip.
            if (values.Length == 0)
            {
                return Array.Empty<string>();
            }

            var currentFieldValues = await GetValues(values.GetFieldNames());

            // The stored record is updated, so fields not written in this call keep their entries.
            var newMultiValueInfo = await MultiValueMetadataInfo.GetFromItem(Item);
            var updateMultiValueInfo = false;

            var valuesWritten = new HashSet<MetadataValue>();
            // This is evaluated before anything is written, so the publish decision reflects the
            // file's state before this call.
            var requiresRePublishing = RequiresRepublishing(Item);

            foreach (var value in values)
            {
                // A null result means the value is already in place and is skipped.
                var valueToWrite = await GetValueToWrite(currentFieldValues, value);
                if (valueToWrite != null)
                {
                    try
                    {
                        // Each write is queued on the item and committed only by the
                        // ExecuteQueryAsync at the end.
                        FieldHelper.WriteFieldValue(Item.Context.GetSiteCollectionContext(), Item, valueToWrite.FieldType, valueToWrite.FieldName, valueToWrite.Value);
                        Item.SystemUpdate();
                    }
                    catch (Exception ex)
                    {
                        // The wrapped exception names the value, field and item URL and keeps the
                        // original as its inner exception.
                        throw new Exception($"Cannot write value '{MetadataValue.GetAsDebugString(valueToWrite)}' on field '{valueToWrite.FieldName}' for '{Url}': {ex.Message}", ex);
                    }

                    valuesWritten.Add(valueToWrite);

                    // Multi value
                    if (valueToWrite.IsMultiValue)
                    {
                        updateMultiValueInfo = true;
                        // The configured entries are recorded as written, not the entries that were
                        // already there, so these are kept when the configured ones change.
                        newMultiValueInfo.ValuesWritten[valueToWrite.FieldName] = MultiValueMetadataInfo.GetValueAsStringArray(value);
                    }
                }
            }

            // If nothing changed, no record, publish or query is sent, and the result is empty.
            if (!valuesWritten.Any())
            {
                return Array.Empty<string>();
            }

            if (updateMultiValueInfo)
            {
                newMultiValueInfo.SetOnItem(Item);
            }

            if (requiresRePublishing)
            {
                // The check-in comment lists the written fields, for example "Updated field(s):
                // Title, Tags".
                Item.File.Publish($"BrasaLio Metadata - Updated field(s): {string.Join(", ", valuesWritten.Select(v => v.FieldName))}");
                Item.File.Update();
            }

            await Item.Context.ExecuteQueryAsync();

            // The caller receives the string form of each value actually written.
            return valuesWritten.Select(v => v.ToString()).ToArray();
        }

        public async Task<MetadataValue> GetValueToWrite(MetadataValue[] currentFieldValues, MetadataValue valueToApply)
        {
            if (valueToApply.IsMultiValue)
            {
                // The stored record is read fresh from the item for each multi-value field.
                var multiInfo = await MultiValueMetadataInfo.GetFromItem(Item);
                var currentFieldValue = currentFieldValues.FirstOrDefault(f => f.FieldName == valueToApply.FieldName);
                return multiInfo.GetValueToWrite(valueToApply, currentFieldValue);
            }
            else
            {
                // A single value is written unless some current value equals it under
                // MetadataValue.AreEqual.
                var shouldWrite = currentFieldValues.All(v => !MetadataValue.AreEqual(v, valueToApply));
                return shouldWrite ? valueToApply : null;
            }
        }

        public async Task<MetadataFieldSpec[]> GetFieldSpecs(IFieldsDefiner fieldsDefiner)
        {
            // Only list fields whose InternalName appears among the definer's field names are
            // kept, in the order the list returns its fields; each title lookup is awaited
            // synchronously.
            var definitionFieldNames = fieldsDefiner.GetFieldSpecs().Select(s => s.FieldName).ToArray();

            return Item.ParentList.Fields
                .ToArray()
                .Where(f => definitionFieldNames.Contains(f.InternalName))
                .Select(f => CreateFieldSpec(f).Result)
                .ToArray();
        }

        private async Task<MetadataFieldSpec> CreateFieldSpec(Field field)
        {
            var title = await FieldHelper.GetTitleResource(Item.ParentList, field);
            // The localized title becomes the label, and the schema XML travels with the spec.
            return new MetadataFieldSpec(field.InternalName, field.SchemaXml) { Label = title };
        }

        /// <summary>
        /// Publishing again is needed only on-prem, with versioning on, for an existing file whose
        /// MinorVersion is 0: a file at 2.0 returns true, and one at 2.1 returns false.
        /// </summary>
        private bool RequiresRepublishing(ListItem item)
        {
            if (!isOnPrem)
            {
                return false;
            }

            // EnsureProperties loads EnableVersioning if the client object does not yet have it.
            item.ParentList.EnsureProperties(l => l.EnableVersioning);
            if (!item.ParentList.EnableVersioning)
            {
                return false;
            }
            if (item.FileSystemObjectType != FileSystemObjectType.File)
            {
                return false;
            }

            var file = item.File;

            file.EnsureProperties(f => f.Exists, f => f.MinorVersion);

            return file.Exists && file.MinorVersion == 0;
        }
    }
}
