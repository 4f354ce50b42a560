/*
 * Result of ProcessWebHookNotification: each synced item, keyed by list item ID. Folders and
 * failed items are absent.
 */
using System.Collections.Generic;
using BRAREREN.MatchPoint.Common.Jobs;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core.Common;

public class SimulateWebHook<TItem, TResource> 
    where TItem: IBaseItem<TResource>
    where TResource: BaseResource
{

    public Dictionary<int, TItem> ProcessedItems = new();

}
