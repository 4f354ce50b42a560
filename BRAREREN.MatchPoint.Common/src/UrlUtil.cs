/*
 * Static string helpers for comparing, joining and splitting SharePoint URLs.
 */
namespace BRAREREN.MatchPoint.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Microsoft.SharePoint.Client;

    public class UrlUtil
    {
        public static string Normalize(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                url = url.ToLowerInvariant();
                if (url.EndsWith("/"))
                {
                    url = url.TrimEnd('/');
                }
            }

            return WebUtility.UrlDecode(url);
        }

        public static string Combine(string url1, string url2)
        {
            if (string.IsNullOrEmpty(url1))
            {
                return url2;
            }

            if (string.IsNullOrEmpty(url2))
            {
                return url1;
            }

            url1 = url1.TrimEnd('/', '\\');
            url2 = url2.TrimStart('/', '\\');

            return url1 + "/" + url2;
        }

        public static string GetServerRelativeUrl(string url)
        {
            var absoluteUrl = new Uri(url);
            // AbsolutePath drops query and fragment and stays percent-encoded.
            return absoluteUrl.AbsolutePath;
        }

        public static string GetAbsoluteListUrl(List list)
        {
            var rootUrl = Util.GetRootUrl(list.Context.Url);
            // RootFolder.ServerRelativeUrl must already be loaded on the list.
            var serverRelativeUrl = list.RootFolder.ServerRelativeUrl;

            return Combine(rootUrl, serverRelativeUrl);
        }

        public static string GetListNameFromUrl(string listUrl)
        {
            // Takes the last non-empty segment of the normalized URL, so ".../Lists/My%20List/"
            // yields "my list".
            return Normalize(listUrl).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Last();
        }
    }
}
