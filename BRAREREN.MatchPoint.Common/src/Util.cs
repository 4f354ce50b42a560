/*
 * Static helpers for SharePoint tenant URLs, user permission checks, claims login names and
 * retrying synchronous work. Each permission check first ensures the user on the web and loads the
 * login name and site-admin flag. It then asks for effective permissions in a second round trip.
 */
namespace BRAREREN.MatchPoint.Common
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.SharePoint.Client;

    public static class Util
    {
        public static string GetTenantDomain(string url)
        {
            // The admin replacement runs first; otherwise "tenant-admin.sharepoint.com" would
            // become "tenant-admin.onmicrosoft.com" instead of "tenant.onmicrosoft.com".
            var tenant = new Uri(url).Authority;
            return tenant
                .Replace("-admin.sharepoint.", ".onmicrosoft.")
                .Replace(".sharepoint.", ".onmicrosoft.");
        }

        public static string GetTenantAdminUrl(string url)
        {
            var tenant = new Uri(url).GetLeftPart(UriPartial.Authority);
            return tenant.Replace(".sharepoint.", "-admin.sharepoint.");
        }

        /// <summary>
        /// Keeps only the scheme, host and a non-default port.
        /// </summary>
        public static string GetRootUrl(string url)
        {
            var urlAsUri = new Uri(url);
            return urlAsUri.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Site collection admins pass at once. Anyone else needs ManageWeb on the web, and a
        /// missing permission value counts as false. EnsureUser resolves the name and adds the user
        /// to the site if needed.
        /// </summary>
        public static bool IsOwnerOrAdmin(this ClientContext ctx, string userName)
        {
            var user = ctx.Web.EnsureUser(userName);
            ctx.Load(user, u => u.LoginName, u => u.IsSiteAdmin);
            ctx.ExecuteQuery();
            if (user.IsSiteAdmin)
            {
                return true;
            }

            var userPermissions = ctx.Web.GetUserEffectivePermissions(user.LoginName);
            ctx.ExecuteQuery();
            var isOwner = userPermissions.Value?.Has(PermissionKind.ManageWeb) ?? false;
            return isOwner;
        }

        /// <summary>
        /// Same steps as IsOwnerOrAdmin, but the permission checked is EditListItems.
        /// </summary>
        public static bool HasEditPermissions(ClientContext ctx, string userName)
        {
            var user = ctx.Web.EnsureUser(userName);
            ctx.Load(user, u => u.LoginName, u => u.IsSiteAdmin);
            ctx.ExecuteQuery();
            if (user.IsSiteAdmin)
            {
                return true;
            }

            var userPermissions = ctx.Web.GetUserEffectivePermissions(user.LoginName);
            ctx.ExecuteQuery();
            var isEditor = userPermissions.Value?.Has(PermissionKind.EditListItems) ?? false;
            return isEditor;
        }

        /// <summary>
        /// Reduces a claims name to its last segment, then returns whether the user's effective
        /// permissions on this item include requiredPermissions. This check has no site-admin
        /// shortcut.
        /// </summary>
        public static bool HasItemPermissions(ClientContext context, ListItem spItem, string userName, PermissionKind requiredPermissions)
        {
            var user = context.Web.EnsureUser(CheckClaimsUser(userName));
            context.Load(user, u => u.LoginName, u => u.IsSiteAdmin);
            context.ExecuteQuery();
            var userPermissions = spItem.GetUserEffectivePermissions(user.LoginName);
            context.ExecuteQuery();
            return userPermissions.Value.Has(requiredPermissions);
        }

        /// <summary>
        /// Keeps the text after the last '|' and lowercases it, so "i:0#.f|membership|UserName"
        /// gives "username". Names without '|' are only lowercased.
        /// </summary>
        public static string CheckClaimsUser(string userName)
        {
            string claimsUsername;

            //Original claim: i:0#.w|<sid>
            //Expected claim: <sid>
            if (userName.Contains("|"))
            {
                string[] claims = userName.Split('|');
                claimsUsername = claims.Length != 0 ? claims[claims.Length - 1] : userName;
            }
            else
            {
                claimsUsername = userName;
            }

            return claimsUsername.ToLower();
        }

        /// <summary>
        /// Adapts an action to the generic overload, with the same attempt and delay rules.
        /// </summary>
        public static void Retry(Action action, int retryCount = 20, int delay = 5000)
        {
            Retry(
                () =>
                {
                    action();
                    return true;
                },
                retryCount,
                delay);
        }

        /// <summary>
        /// Calls func until it succeeds, waiting delay milliseconds after each failure. With the
        /// defaults that is up to 20 attempts and 19 five-second waits before the last exception is
        /// rethrown.
        /// </summary>
        public static T Retry<T>(Func<T> func, int retryCount = 20, int delay = 5000)
        {
            while (true)
            {
                try
                {
                    return func();
                }
                catch
                {
                    if (--retryCount == 0)
                    {
                        throw;
                    }

                    // Blocks the calling thread for the whole wait.
                    Task.Delay(delay).Wait();
                }
            }
        }
    }
}
