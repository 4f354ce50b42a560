/*
 * Defines one shared set of CSOM load expressions for a List (root folder name, server-relative
 * URL, item count and content types) and an extension that queues them on a ClientContext.
 */
using System;
using Microsoft.SharePoint.Client;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint
{
    public static class SharePointExtensions
    {
        public static readonly System.Linq.Expressions.Expression<Func<List, object>>[] CommonListIncludes = new System.Linq.Expressions.Expression<Func<List, object>>[]
        {
            l => l.RootFolder.Name,
            l => l.RootFolder.ServerRelativeUrl,
            l => l.RootFolder.ItemCount,
            l => l.ContentTypes
        };

        /// <summary>
        /// This only queues the load; the values are filled in after the caller runs ExecuteQuery
        /// or ExecuteQueryAsync on the same context.
        /// </summary>
        public static void LoadCommonProps(this List list, ClientContext ctx)
        {
            ctx.Load(list, CommonListIncludes);
        }
    }
}
