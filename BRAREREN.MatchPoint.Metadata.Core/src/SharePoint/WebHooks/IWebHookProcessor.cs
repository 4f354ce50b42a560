/*
 * Turns SharePoint webhook notifications, one or more per call, into resource triggers.
 */
using BRAREREN.MatchPoint.Common.SharePoint.WebHooks;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Metadata.Core.SharePoint.WebHooks
{
    public interface IWebHookProcessor
    {
        Task<ResourceTrigger[]> CreateTriggers(params NotificationModel[] notifications);
    }
}
