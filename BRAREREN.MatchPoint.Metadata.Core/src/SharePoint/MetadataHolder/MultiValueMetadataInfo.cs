/*
 * Keeps a per-item record of which entries this code last wrote to each multi-value field, stored
 * as JSON in the item's property bag under a fixed key. GetFromItem reads the record, and
 * SetOnItem serializes it back and queues SystemUpdate. GetValueToWrite merges the configured
 * entries with the field's current entries. It adds configured entries that are new or missing and
 * removes ones it wrote earlier that are no longer configured. Entries added by others stay
 * untouched.
 */
using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.MetadataHolder
{
    public class MultiValueMetadataInfo
    {
        /// <summary>
        /// Maps a field's internal name to the configured entries last written to it.
        /// </summary>
        public Dictionary<string, string[]> ValuesWritten = new Dictionary<string, string[]>();

        const string propertyName = "mp-multi-value-metadata";

        public static async Task<MultiValueMetadataInfo> GetFromItem(ListItem item)
        {
            item.EnsureProperty(i => i.Properties);
            // A missing property, or one that is not a string, yields an empty record.
            if (item.Properties.FieldValues.TryGetValue(propertyName, out object cur))
            {
                if (cur is string s)
                {
                    return JsonConvert.DeserializeObject<MultiValueMetadataInfo>(s);
                }
            }
            return new MultiValueMetadataInfo();
        }

        public void SetOnItem(ListItem item)
        {
            // Only queued; the caller's next ExecuteQueryAsync commits it.
            item.Properties[propertyName] = JsonConvert.SerializeObject(this);
            item.SystemUpdate();
        }

        public MetadataValue GetValueToWrite(MetadataValue valueToApply, MetadataValue currentValue)
        {
            var valuesToApply = GetValueAsStringArray(valueToApply);

            if (!ValuesWritten.TryGetValue(valueToApply.FieldName, out var lastValuesWritten))
            {
                lastValuesWritten = Array.Empty<string>();
            }

            // Only a string[] current value is used for this comparison; anything else counts as
            // no current entries.
            var currentValues = currentValue?.Value as string[] ?? Array.Empty<string>();

            // Example: last written {A,B}, configured {B,C}, current {A,B,X} gives write {C} and
            // remove {A}, so the new value is {B,X,C} and X is kept.
            var valuesToWrite = valuesToApply.Where(v => !lastValuesWritten.Contains(v) || !currentValues.Contains(v)).ToArray();
            var valuesToRemove = lastValuesWritten.Where(v => !valuesToApply.Contains(v)).ToArray();

            if (valuesToWrite.Length == 0 && valuesToRemove.Length == 0)
            {
                // Null tells the caller there is nothing to write for this field.
                return null;
            }

            var newValue = GetValueAsStringArray(currentValue)
                .Where(v => !valuesToRemove.Contains(v))
                .Union(valuesToWrite)
                .Distinct()
                .ToArray();

            return MetadataValue.Create(valueToApply.FieldName, newValue, valueToApply.FieldType);
        }

        internal static string[] GetValueAsStringArray(MetadataValue metadataValue)
        {
            var val = metadataValue?.Value;

            if (val is null)
            {
                return Array.Empty<string>();
            }
            else if (val is string[] currentStringValues)
            {
                return currentStringValues;
            }
            else if (val is JArray jCurrentStringValues)
            {
                // Values that arrived through JSON deserialization come back as a JArray and are
                // converted here.
                return jCurrentStringValues.ToObject<string[]>();
            }
            else
            {
                // Any other shape, such as a single string, cannot be read as a multi value and
                // throws.
                throw new Exception($"Cannot get multi value from object {MetadataValue.GetAsDebugString(metadataValue)}.");
            }
        }
    }
}
