/*
 * Resolves SharePoint URLs to the web, list ID, workspace item or access token they belong to.
 * Each lookup that talks to the server opens its own client context from the factory and disposes
 * it. GetWorkspaceUrl and GetListId first resolve the containing web, so their second context
 * opens on that web rather than on the site root. GetWorkspaceUrl and IsWorkspace share one rule:
 * a web counts as a workspace only when its workspace list holds exactly one item.
 */
namespace BRAREREN.MatchPoint.Common.SharePoint
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.SharePoint.Client;

    public class SharePointHelper : ISharePointHelper
    {
        private readonly Context.IClientContextFactory clientContextFactory;

        public SharePointHelper(Context.IClientContextFactory clientContextFactory)
        {
            this.clientContextFactory = clientContextFactory;
        }

        public string GetWebUrl(string url)
        {
            return GetWebUrl(this.clientContextFactory, url);
        }

        public async Task<string> GetWorkspaceUrl(string url)
        {
            var webUrl = GetWebUrl(this.clientContextFactory, url);

            using (var ctx = this.clientContextFactory.Create(webUrl))
            {
                List workspaceList;
                try
                {
                    workspaceList = ctx.Web.Lists.GetByTitle(Constants.WorkspaceListName);
                    ctx.Load(workspaceList);
                    await ctx.ExecuteQueryAsync();
                }
                catch
                {
                    // Any error while loading the list ends up as this message, whatever its
                    // cause.
                    throw new Exception($"Cannot determine workspace item for URL '{url}' (workspace list not found).");
                }

                // A row limit of 2 is enough to tell one item from several without reading the
                // whole list, so two returned rows mean "more than one".
                ListItemCollection workspaceItems = workspaceList.GetItems(CamlQuery.CreateAllItemsQuery(2));
                ctx.Load(workspaceItems);
                await ctx.ExecuteQueryAsync();

                if (workspaceItems.Count > 1)
                {
                    throw new Exception($"Cannot determine workspace item for URL '{url}' (more than one item found).");
                }

                if (workspaceItems.Count < 1)
                {
                    throw new Exception($"Cannot determine workspace item for URL '{url}' (no item found).");
                }

                // The URL is built from the root of the item's own context, which here is the
                // workspace web.
                return GetAbsoluteItemUrl(workspaceItems[0]);
            }
        }

        public async Task<Guid> GetListId(string listUrl)
        {
            var webUrl = GetWebUrl(this.clientContextFactory, listUrl);

            using (var ctx = this.clientContextFactory.Create(webUrl))
            {
                var uri = new Uri(listUrl);
                // PathAndQuery turns the absolute list URL into the server-relative path GetList
                // takes, and only Id is loaded.
                var list = ctx.Web.GetList(uri.PathAndQuery);
                ctx.Load(list, l => l.Id);
                await ctx.ExecuteQueryAsync();
                return list.Id;
            }
        }

        public string GetAccessToken(string webUrl)
        {
            using (var c = this.clientContextFactory.Create(webUrl))
            {
                return c.GetAccessToken();
            }
        }

        public async Task<bool> IsWorkspace(string url)
        {
            try
            {
                // Any exception, including network or permission errors, is read as "not a
                // workspace".
                await this.GetWorkspaceUrl(url);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens a context on the scheme-and-host root of the URL and asks the server which web
        /// contains it, so a page or list URL inside a subsite yields that subsite's URL.
        /// </summary>
        public static string GetWebUrl(Context.IClientContextFactory clientContextFactory, string url)
        {
            var siteUrl = Util.GetRootUrl(url);
            using (var ctx = clientContextFactory.Create(siteUrl))
            {
                return
                    Web.WebUrlFromPageUrlDirect(ctx, new Uri(url)).ToString();
            }
        }

        public static string GetAbsoluteItemUrl(ListItem item)
        {
            var rootUrl = Util.GetRootUrl(item.Context.Url);
            var serverRelativeUrl = GetServerRelativeUrl(item);

            return UrlUtil.Combine(rootUrl, serverRelativeUrl);
        }

        private static string GetServerRelativeUrl(ListItem item)
        {
            // Items loaded without their Folder properties fall back to the FileRef field, which
            // holds the server-relative path.
            if (!item.Folder.IsPropertyAvailable(nameof(Folder.ServerRelativeUrl)))
            {
                return item["FileRef"] as string;
            }

            return item.Folder.ServerRelativeUrl;
        }

        public static CamlQuery CreateGetItemsByIdQuery(IEnumerable<string> ids)
        {
            // Builds an In filter on ID with RecursiveAll scope, so items in subfolders match too.
            // For ids "3" and "7" the Values element holds two Number values, and an empty
            // sequence gives an empty Values element.
            return new CamlQuery
            {
                ViewXml =
                    @"
<View Scope=""RecursiveAll"">
  <Query>
    <Where>
      <In>
        <FieldRef Name=""ID""/>
        <Values>" + string.Join(string.Empty, ids.Select(f => "<Value Type=\"Number\">" + f + "</Value>")) +
                    @"</Values>
      </In>
    </Where>
  </Query>
</View>" };
        }
    }
}
