/*
 * Subscribes a webhook for a resource URL and returns the resource. ResourceMaintainer awaits the
 * call and ignores the result.
 */
using System.Threading.Tasks;
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;

namespace BRAREREN.MatchPoint.Common.Jobs
{
    public interface ISubscribeWebHook<TResource> where TResource : BaseResource
    {
        Task<TResource> SubscribeWebHook(string resourceUrl);
    }
}
