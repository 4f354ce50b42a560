/*
 * Declares one asynchronous webhook request call, taking URLs, a body and a delete flag.
 */
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public interface IWebHookStrategy
    {
        Task<string> Call(string webUrl, string requestUrl, string body, bool isDelete);
    }
}
