/*
 * Finds the targets in a target tree that apply to a URL. The container overload first strips the
 * container prefix. The other overload tries each growing prefix of the path against the current
 * level. When a matched target is not the whole path, it recurses into that target's children with
 * the rest of the path.
 */
using BRAREREN.MatchPoint.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRAREREN.MatchPoint.Metadata.Core.Config
{
    public static class TargetDefinitionExtensions
    {
        public static IEnumerable<TargetDefinition> GetTargetHierarchy(this IEnumerable<TargetDefinition> targets, string url, string containerUrl)
        {
            var containerRelativeUrl = GetContainerRelativeUrl(url, containerUrl);

            return GetTargetHierarchy(targets, containerRelativeUrl);
        }

        private static bool IsExactMatch(TargetDefinition target, string url)
        {
            return UrlUtil.Normalize(target.Url) == UrlUtil.Normalize(url);
        }
        public static IEnumerable<TargetDefinition> GetTargetHierarchy(this IEnumerable<TargetDefinition> targets, string url)
        {
            // Example: url "a/b/c" with top target "a" whose child is "b/c". Prefix "a" matches
            // but is not the whole URL, so the children are searched with "b/c", which yields
            // "b/c", then "a". Deeper targets come before their ancestors. An empty URL yields
            // nothing.
            var splits = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (!splits.Any())
            {
                yield break;
            }
            for (int i = 0; i < splits.Length; i++)
            {
                var combinedUrl = string.Join("/", splits.Take(i + 1));
                var target = targets.FirstOrDefault(t => IsExactMatch(t, combinedUrl));
                if (target == null)
                {
                    continue;
                }
                if (!IsExactMatch(target, url))
                {
                    var remainingUrl = string.Join("/", splits.Skip(i + 1));
                    foreach (var combined in target.Targets.GetTargetHierarchy(remainingUrl))
                    {
                        yield return combined;
                    }
                }
                yield return target;
            }
        }

        private static string GetContainerRelativeUrl(string url, string containerUrl)
        {
            // If url equals containerUrl, ignoring case, the result is empty. Otherwise url must
            // begin with containerUrl plus one separator, which is cut off: "s/site" and
            // "s/site/lib/x" give "lib/x".
            return string.Equals(url, containerUrl, StringComparison.OrdinalIgnoreCase) ? string.Empty : url.Substring(containerUrl.Length + 1);
        }
    }
}
