/*
 * A tenant-scoped item tied to one resource through ResourceId and the Resource property, with its
 * own ItemId.
 */
using BRAREREN.MatchPoint.Common.Database;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Common.Jobs
{
    public interface IBaseItem<T> : ITenantScopedEntity where T : BaseResource
    {
        int ItemId { get; set; }
        int ResourceId { get; set; }
        T Resource { get; set; }
    }
}
