/*
 * Caches a SharePoint field's id and type per site URL, list and field name. Get builds a key from
 * these and returns the cached FieldInfo unless a reload is forced. Otherwise it fetches the field
 * by internal name or title in one query and stores the result. The cache is a static dictionary
 * shared by all contexts for the life of the process.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Common
{
    public class FieldInfo
    {
        public Guid ParentListId { get; set; }
        public string FieldName { get; set; }
        public Guid FieldId { get; set; }
        public FieldType FieldType { get; set; }


    }

    public class FieldInfoCache
    {
        /// <summary>
        /// Entries are replaced only on a forced reload and are never removed.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> cache = new Dictionary<string, FieldInfo>();

        public static FieldInfo Get(ListItem item, string fieldName, bool forceReload = false)
        {
            var key = BuildKey(item, fieldName);
            if (!forceReload && cache.TryGetValue(key, out FieldInfo fieldInfo))
            {
                return fieldInfo;
            }

            cache[key] = fieldInfo = LoadFieldInfo(item, fieldName);

            return fieldInfo;
        }

        private static FieldInfo LoadFieldInfo(ListItem item, string fieldName)
        {
            var field = LoadField(item, fieldName);
            return new FieldInfo
            {
                FieldType = FieldHelper.GetFieldType(field),
                FieldId = field.Id,
                FieldName = fieldName,
                ParentListId = item.ParentList.Id
            };
        }

        private static Field LoadField(ListItem item, string fieldName)
        {
            var field = item.ParentList.Fields.GetByInternalNameOrTitle(fieldName);
            item.Context.Load(field,
                f => f.Id,
                f => f.InternalName,
                f => f.TypeAsString);
            item.Context.ExecuteQuery();
            return field;
        }

        private static string BuildKey(ListItem item, string fieldName)
        {
            // The parent list id is loaded, with an extra round trip, only when the client object
            // does not yet hold it, because the key needs it.
            if (!item.ParentList.IsPropertyAvailable("Id"))
            {
                item.Context.Load(item, i => i.ParentList.Id);
                item.Context.ExecuteQuery();
            }

            // The URL is lowercased, so the same site under different casing shares one entry; the
            // field name keeps its case.
            return string.Join("::", item.Context.Url.ToLower(), item.ParentList.Id, fieldName);
        }
    }
}
