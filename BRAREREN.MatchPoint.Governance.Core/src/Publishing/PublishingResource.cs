/*
 * Adds no members to BaseResource. It serves as PublishingItem's resource type.
 */
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Governance.Core.Publishing
{
    public class PublishingResource : BaseResource
    {
        public PublishingResource() { }
    }
}
