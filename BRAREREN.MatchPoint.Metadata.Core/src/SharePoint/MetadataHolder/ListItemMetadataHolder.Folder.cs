using BRAREREN.MatchPoint.Metadata.Core.Jobs;
using Microsoft.SharePoint.Client;
using System.Linq;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.MetadataHolder
{
    public partial class ListItemMetadataHolder
    {
        /// <summary>
        /// One holder per subfolder and file directly in the folder, each with the given parent. At
        /// the list root (no folder item) the library's Forms folder is left out, as it is no list
        /// item.
        /// </summary>
        public static async Task<IMetadataHolder[]> GetChildHoldersFromFolder(IMetadataHolder parent, Folder folder, ListItem folderItem, bool isOnPrem)
        {
            var ctx = folder.Context;
            ctx.Load(folder.Folders);
            ctx.Load(folder.Files);
            await ctx.ExecuteQueryAsync();

            var items = folder.Folders
                .Where(f => folderItem != null || f.Name != "Forms")
                .Select(f => f.ListItemAllFields)
                .Concat(folder.Files.Select(f => f.ListItemAllFields))
                .ToArray();
            foreach (var item in items)
            {
                ctx.Load(item);
            }
            await ctx.ExecuteQueryAsync();

            return items.Select(i => (IMetadataHolder)new ListItemMetadataHolder(parent, i, isOnPrem)).ToArray();
        }
    }
}
