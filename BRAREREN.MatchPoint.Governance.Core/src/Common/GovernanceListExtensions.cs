using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using Microsoft.SharePoint.Client;
using BRAREREN.MatchPoint.Governance.Core.Publishing;

namespace BRAREREN.MatchPoint.Governance.Core.Common
{
    public static class GovernanceListExtensions
    {
        /// <summary>
        /// Calls action once for every file in the list, including files in subfolders, and reads
        /// the list in pages so large lists are never loaded all at once.
        /// </summary>
        public static void DoForAllItems(this List list, Action<ListItem> action, params Expression<Func<ListItemCollection, object>>[] retrievals)
        {
            var context = list.Context;

            // Queries the list one (paging) page at a time until the entire list is retrieved
            var viewQuery = GetFilesRecursiveQuery(20);
            do
            {
                // Retrieves the next batch of results
                var items = list.GetItems(viewQuery);
                // Extra retrievals are optional, but the paging position must always be loaded or
                // the loop cannot move forward.
                if (retrievals != null)
                {
                    context.Load(items, retrievals);
                }
                context.Load(items, i => i.ListItemCollectionPosition);
                context.ExecuteQuery();

                // Hands the current batch off to the delegate to process
                foreach (var item in items)
                {
                    // Runs after the batch has loaded; an exception here stops paging and leaves
                    // later batches unprocessed.
                    action(item);
                }

                // Sets the position of the paging cursor, if necessary
                viewQuery.ListItemCollectionPosition = items.ListItemCollectionPosition;

                // Loop while the paging cursor is set, indicating that more items are available to retrieve
            } while (viewQuery.ListItemCollectionPosition != null);
        }

        /// <summary>
        /// FSObjType 0 keeps only files and drops folders; Recursive scope searches every folder
        /// level.
        /// </summary>
        private static CamlQuery GetFilesRecursiveQuery(int rowLimit = 100)
        {
            return new CamlQuery
            {
                ViewXml = $@"
<View Scope=""Recursive"">
  <Query>
    <Where>
      <Eq>
        <FieldRef Name='FSObjType' />
        <Value Type='Integer'>0</Value>
      </Eq>
    </Where>
  </Query>
  <RowLimit>{rowLimit}</RowLimit>
</View>"
            };
        }

    }
}
