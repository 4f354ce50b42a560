/*
 * Declares SharePoint helpers that resolve web and workspace URLs, list ids and access tokens from
 * a URL, and test for workspaces.
 */
using System;
using System.Threading.Tasks;

namespace BRAREREN.MatchPoint.Common.SharePoint
{
    public interface ISharePointHelper
    {
        string GetWebUrl(string url);

        Task<string> GetWorkspaceUrl(string url);

        Task<Guid> GetListId(string listUrl);

        string GetAccessToken(string url);

        Task<bool> IsWorkspace(string url);
    }
}
