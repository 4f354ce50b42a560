// Stand-in for SharePoint's client library (CSOM), written for this project: site, web, users,
// groups, role definitions and assignments, permission checks, languages and app instances.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum RoleType { None, Guest, Reader, Contributor, WebDesigner, Administrator, Editor }

    /// <summary>
    /// Only four permission kinds exist, and their numeric values do not match SharePoint's, so
    /// only the names carry over.
    /// </summary>
    public enum PermissionKind { EmptyMask, ViewListItems, EditListItems, ManageWeb }

    public enum AppInstanceStatus { InvalidStatus, Installing, Canceling, Uninstalling, Installed, Upgrading, Initialized, UpgradeCanceling, Disabling, Disabled }

    public class BasePermissions
    {
        private readonly HashSet<PermissionKind> kinds;

        internal BasePermissions(HashSet<PermissionKind> kinds) { this.kinds = kinds; }

        public bool Has(PermissionKind perm) => perm == PermissionKind.EmptyMask || kinds.Contains(perm);
    }

    public class Site : ClientObject
    {
        internal SiteData S => D<SiteData>();
        internal override string MissingMessage => "404 NOT FOUND: no site collection at " + ctx.Url;

        public FeatureCollection Features => ClientObjectCollection<Feature>.Create<FeatureCollection>(ctx, () => S.Features.Select(f => new Feature { DefinitionId = f }));
    }

    public class Feature
    {
        public Guid DefinitionId { get; internal set; }
    }

    public class FeatureCollection : ClientObjectCollection<Feature> { internal FeatureCollection() { } }

    public class Web : ClientObject
    {
        internal WebData W => D<WebData>();
        internal override string MissingMessage => "404 NOT FOUND: no web at " + ctx.Url;

        public Guid Id => W.Id;
        public string Url => W.Url;
        public string ServerRelativeUrl => W.ServerRelativeUrl;
        public string Title { get => W.Title; set => W.Title = value; }
        public string Description { get => W.Description; set => W.Description = value; }
        public uint Language => W.Language;
        public string WebTemplate => W.WebTemplate;
        public short Configuration => W.Configuration;
        public IEnumerable<int> SupportedUILanguageIds => W.UILanguages;
        public UserResource TitleResource => new UserResource(ctx, W.TitleResource, InMemorySharePoint.Culture(W.Language), () => W.Title, v => W.Title = v);
        public UserResource DescriptionResource => new UserResource(ctx, W.DescriptionResource, InMemorySharePoint.Culture(W.Language), () => W.Description, v => W.Description = v);
        public Group AssociatedOwnerGroup => ctx.Lazy<Group>(() => W.Owners);
        public Group AssociatedMemberGroup => ctx.Lazy<Group>(() => W.Members);
        public Group AssociatedVisitorGroup => ctx.Lazy<Group>(() => W.Visitors);
        public RoleDefinitionCollection RoleDefinitions => new RoleDefinitionCollection { ctx = ctx, data = this };
        public RegionalSettings RegionalSettings => new RegionalSettings { ctx = ctx, data = this };

        public ListCollection Lists
        {
            get
            {
                var lists = ClientObjectCollection<List>.Create<ListCollection>(ctx, () => W.Lists.Select(l => ctx.Wrap<List>(l)));
                lists.web = () => W;
                return lists;
            }
        }

        public ContentTypeCollection ContentTypes => ContentTypeCollection.For(ctx, () => W.ContentTypes);

        /// <summary>
        /// Empty, because property setters already wrote the model. In CSOM, changed properties are
        /// saved only once Update is queued and ExecuteQuery runs.
        /// </summary>
        public void Update() { }

        /// <summary>Finds the directory user by login, claim or e-mail and adds it to the site; an unknown user fails at ExecuteQuery.</summary>
        public User EnsureUser(string logonName)
        {
            var user = ctx.Lazy<User>(() => W.SiteData.EnsureUser(logonName));
            ctx.Enqueue(user.Validate);
            return user;
        }

        public User GetUserById(int userId) => ctx.Lazy<User>(() => W.SiteData.Users.FirstOrDefault(u => u.Id == userId));

        public ClientResult<BasePermissions> GetUserEffectivePermissions(string userName) => ctx.Result(() => Effective(W, userName));

        /// <summary>The list whose root folder (or a path inside it) is the server-relative URL.</summary>
        public List GetList(string strUrl) => ctx.Lazy<List>(() => FindList(W, strUrl));

        /// <summary>The item or file whose FileRef is the URL (absolute or server-relative); a missing one fails at ExecuteQuery.</summary>
        public ListItem GetListItem(string strUrl) => ctx.Lazy<ListItem>(() =>
        {
            var path = Uri.UnescapeDataString(strUrl.StartsWith("/") ? strUrl : new Uri(strUrl).AbsolutePath).TrimEnd('/');
            return W.Lists.SelectMany(l => l.Items).FirstOrDefault(i => string.Equals((string)i.Values["FileRef"], path, StringComparison.OrdinalIgnoreCase));
        });

        public static ResourcePath WebUrlFromPageUrlDirect(ClientContext context, Uri pageFullUrl)
        {
            lock (InMemorySharePoint.Sync)
            {
                var web = InMemorySharePoint.FindWeb(pageFullUrl.AbsoluteUri, false) ?? throw new ServerException("404 NOT FOUND: no web contains " + pageFullUrl);
                return new ResourcePath(web.Url);
            }
        }

        internal static ListData FindList(WebData web, string url)
        {
            var path = Uri.UnescapeDataString(url.StartsWith("/") ? url : new Uri(url).AbsolutePath).TrimEnd('/').ToLowerInvariant();
            return web.Lists.FirstOrDefault(l => path == l.Url.ToLowerInvariant() || path.StartsWith(l.Url.ToLowerInvariant() + "/"));
        }

        internal static BasePermissions Effective(Securable securable, string userName)
        {
            var n = InMemorySharePoint.Norm(userName);
            var user = securable.Site.Users.FirstOrDefault(u => InMemorySharePoint.Norm(u.LoginName) == n);
            return new BasePermissions(securable.Permissions(user));
        }
    }

    public class ResourcePath
    {
        private readonly string url;

        internal ResourcePath(string url) { this.url = url; }

        public override string ToString() => url;
    }

    public class Principal : ClientObject
    {
        public int Id => Resolve() is UserData u ? u.Id : D<GroupData>().Id;
        public string Title => Resolve() is UserData u ? u.Title : D<GroupData>().Title;
    }

    public class User : Principal
    {
        internal UserData U => D<UserData>();
        internal override string MissingMessage => "The specified user could not be found.";

        public string LoginName => U.LoginName;
        public string Email => U.Email;
        public bool IsSiteAdmin => U.IsSiteAdmin;
        public bool IsHiddenInUI => U.IsHiddenInUI;
    }

    public class Group : Principal
    {
        internal override string MissingMessage => "Group cannot be found.";

        public UserCollection Users => new UserCollection { ctx = ctx, group = this, source = () => D<GroupData>().Users.Select(u => ctx.Wrap<User>(u)) };
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        internal Group group;

        internal UserCollection() { }

        public User AddUser(User user)
        {
            ctx.Enqueue(() =>
            {
                var users = group.D<GroupData>().Users;
                if (!users.Contains(user.U))
                {
                    users.Add(user.U);
                }
            });
            return user;
        }

        public void Remove(User user) => ctx.Enqueue(() => group.D<GroupData>().Users.Remove(user.U));
    }

    public class RoleDefinition : ClientObject
    {
        internal RoleType Type;
    }

    public class RoleDefinitionCollection : ClientObject
    {
        internal RoleDefinitionCollection() { }

        /// <summary>
        /// Returns a definition holding only the role type, with no name or permission set, and it
        /// is never looked up on the web.
        /// </summary>
        public RoleDefinition GetByType(RoleType roleType) => new RoleDefinition { ctx = ctx, data = this, Type = roleType };
    }

    public class RoleDefinitionBindingCollection : ClientObject
    {
        internal readonly List<RoleType> Types = new List<RoleType>();

        public RoleDefinitionBindingCollection(ClientRuntimeContext context) { ctx = context; data = Types; }

        public void Add(RoleDefinition roleDefinition) => Types.Add(roleDefinition.Type);
    }

    public class RoleAssignmentCollection : ClientObject
    {
        internal Func<Securable> target;

        internal RoleAssignmentCollection() { }

        public void Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            var types = roleBindings.Types.ToList();
            ctx.Enqueue(() =>
            {
                var s = target();
                if (!s.Unique)
                {
                    throw new ServerException("This operation is not allowed on an object that inherits permissions.");
                }

                types.ForEach(t => s.Grant(principal.Id, t));
            });
        }
    }

    public class RegionalSettings : ClientObject
    {
        internal RegionalSettings() { }

        /// <summary>
        /// Lists the web's supported UI languages, whereas in SharePoint this is the set of
        /// languages installed on the server, which can be larger.
        /// </summary>
        public LanguageCollection InstalledLanguages => ClientObjectCollection<Language>.Create<LanguageCollection>(ctx,
            () => ((Web)data).W.UILanguages.Select(l => new Language { Lcid = l, LanguageTag = InMemorySharePoint.Culture((uint)l) }));
    }

    public class Language
    {
        public int Lcid { get; internal set; }
        public string LanguageTag { get; internal set; }
    }

    public class LanguageCollection : ClientObjectCollection<Language> { internal LanguageCollection() { } }

    public class AppInstance : ClientObject
    {
        public string Title => D<AppData>().Title;
        public AppInstanceStatus Status => D<AppData>().Status;
    }

    /// <summary>Per-culture values of a title or description; the web or field's own language also sets the plain value.</summary>
    public class UserResource : ClientObject
    {
        private readonly Dictionary<string, string> values;
        private readonly string defaultCulture;
        private readonly Func<string> getDefault;
        private readonly Action<string> setDefault;

        internal UserResource(ClientRuntimeContext context, Dictionary<string, string> values, string defaultCulture, Func<string> getDefault, Action<string> setDefault)
        {
            ctx = context;
            data = values;
            this.values = values;
            this.defaultCulture = defaultCulture;
            this.getDefault = getDefault;
            this.setDefault = setDefault;
        }

        public void SetValueForUICulture(string cultureName, string value) => ctx.Enqueue(() =>
        {
            values[cultureName] = value;
            if (string.Equals(cultureName, defaultCulture, StringComparison.OrdinalIgnoreCase))
            {
                setDefault(value);
            }
        });

        public ClientResult<string> GetValueForUICulture(string cultureName) =>
            ctx.Result(() => values.TryGetValue(cultureName, out var v) ? v : getDefault());
    }
}
