// Stand-in for SharePoint's client library (CSOM), written for this project: the in-memory
// SharePoint (site collections, webs, lists, items, users, term store, outbox) and its seeding API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    internal abstract class Securable
    {
        public bool Unique;
        public Dictionary<int, HashSet<RoleType>> Roles = new Dictionary<int, HashSet<RoleType>>();
        public abstract Securable Parent { get; }
        public abstract SiteData Site { get; }

        public Securable Scope => Unique || Parent == null ? this : Parent.Scope;

        public void Grant(int principalId, RoleType role)
        {
            if (!Roles.TryGetValue(principalId, out var set))
            {
                Roles[principalId] = set = new HashSet<RoleType>();
            }

            set.Add(role);
        }

        public void BreakInheritance(bool copy)
        {
            var from = Scope;
            Unique = true;
            Roles = copy ? from.Roles.ToDictionary(r => r.Key, r => new HashSet<RoleType>(r.Value)) : new Dictionary<int, HashSet<RoleType>>();
        }

        /// <summary>Union of the rights of the roles given to the user or to a group holding the user; site admins have all.</summary>
        public HashSet<PermissionKind> Permissions(UserData user)
        {
            var result = new HashSet<PermissionKind>();
            if (user == null)
            {
                return result;
            }

            if (user.IsSiteAdmin)
            {
                result.UnionWith((PermissionKind[])Enum.GetValues(typeof(PermissionKind)));
                return result;
            }

            foreach (var role in Scope.Roles)
            {
                if (role.Key == user.Id || Site.Groups.Any(g => g.Id == role.Key && g.Users.Contains(user)))
                {
                    foreach (var r in role.Value)
                    {
                        result.UnionWith(RoleRights(r));
                    }
                }
            }

            return result;
        }

        private static PermissionKind[] RoleRights(RoleType role)
        {
            switch (role)
            {
                case RoleType.Administrator:
                    return (PermissionKind[])Enum.GetValues(typeof(PermissionKind));
                // Editor and Contributor give only ViewListItems and EditListItems here. In
                // SharePoint both roles also carry rights such as AddListItems and
                // DeleteListItems, and Editor adds ManageLists.
                case RoleType.Editor:
                case RoleType.Contributor:
                    return new[] { PermissionKind.ViewListItems, PermissionKind.EditListItems };
                // Reader gives only ViewListItems here, while SharePoint's Reader role also
                // includes rights such as OpenItems and ViewVersions.
                case RoleType.Reader:
                    return new[] { PermissionKind.ViewListItems };
                default:
                    return new PermissionKind[0];
            }
        }
    }

    internal class SiteData
    {
        public string Url;
        public WebData RootWeb;
        public List<Guid> Features = new List<Guid>();
        public List<UserData> Users = new List<UserData>();
        public List<GroupData> Groups = new List<GroupData>();
        public HashSet<string> Admins = new HashSet<string>();
        public int NextPrincipalId = 1;
        public string Template;
        public uint Lcid;

        /// <summary>Adds the directory user to the site's users (once) and returns it; null if the directory lacks the name.</summary>
        public UserData EnsureUser(string name)
        {
            var dir = InMemorySharePoint.FindDirectoryUser(name);
            if (dir == null)
            {
                return null;
            }

            var user = Users.FirstOrDefault(u => u.LoginName == dir.Login);
            if (user == null)
            {
                user = new UserData { Id = NextPrincipalId++, LoginName = dir.Login, Email = dir.Email, Title = dir.Title };
                Users.Add(user);
            }

            user.IsSiteAdmin = Admins.Contains(InMemorySharePoint.Norm(dir.Login));
            return user;
        }

        /// <summary>Makes the user (by login, claim or e-mail) a site collection administrator.</summary>
        public void AddAdmin(string name)
        {
            Admins.Add(InMemorySharePoint.Norm(InMemorySharePoint.FindDirectoryUser(name)?.Login ?? name));
            EnsureUser(name);
        }

        public GroupData AddGroup(string title)
        {
            var group = new GroupData { Id = NextPrincipalId++, Title = title };
            Groups.Add(group);
            return group;
        }
    }

    internal class WebData : Securable
    {
        public Guid Id = Guid.NewGuid();
        public SiteData SiteData;
        public WebData ParentWeb;
        public string Url;
        public string Title;
        public string Description = "";
        public uint Language = 1033;
        public string WebTemplate = "STS";
        public short Configuration;
        public Dictionary<string, string> TitleResource = new Dictionary<string, string>();
        public Dictionary<string, string> DescriptionResource = new Dictionary<string, string>();
        public List<int> UILanguages = new List<int>();
        public List<ListData> Lists = new List<ListData>();
        public GroupData Owners, Members, Visitors;
        public List<ContentTypeData> ContentTypes = new List<ContentTypeData>();
        public List<AppData> Apps = new List<AppData>();
        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        public override Securable Parent => ParentWeb;
        public override SiteData Site => SiteData;
        public string ServerRelativeUrl => new Uri(Url).AbsolutePath;
    }

    internal class UserData
    {
        public int Id;
        public string LoginName, Email, Title;
        public bool IsSiteAdmin, IsHiddenInUI;
    }

    internal class GroupData
    {
        public int Id;
        public string Title;
        public List<UserData> Users = new List<UserData>();
    }

    internal class DirectoryUser
    {
        public string Login, Email, Title;
    }

    internal class ContentTypeData
    {
        public string Id, Name;
    }

    /// <summary>An app in the catalog (Status null) or installed on a web.</summary>
    public class AppData
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        internal AppInstanceStatus Status;
    }

    internal class FieldData
    {
        public Guid Id = Guid.NewGuid();
        public string InternalName, Title, TypeAsString, SchemaXml, DefaultValue;
        public bool ReadOnly, AllowMultipleValues;
        public Dictionary<string, string> TitleResource = new Dictionary<string, string>();
        public Guid SspId, TermSetId, AnchorId;
        public string TargetTemplate;
        public string Culture = "en-US";
        public ListData Owner;
        public bool IsTaxonomy => TypeAsString == "TaxonomyFieldType" || TypeAsString == "TaxonomyFieldTypeMulti";

        /// <summary>Reads Name/StaticName, ID, Type, DisplayName, Mult, ReadOnly and Default from the schema XML.</summary>
        public static FieldData FromSchema(string schemaXml)
        {
            var x = XElement.Parse(schemaXml);
            string A(string n) => (string)x.Attribute(n);
            var f = new FieldData
            {
                InternalName = A("StaticName") ?? A("Name") ?? A("DisplayName"),
                Title = A("DisplayName") ?? A("Name"),
                TypeAsString = A("Type") ?? "Text",
                SchemaXml = schemaXml,
                DefaultValue = (string)x.Element("Default") ?? A("Default"),
                ReadOnly = string.Equals(A("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase),
            };
            f.AllowMultipleValues = string.Equals(A("Mult"), "TRUE", StringComparison.OrdinalIgnoreCase) || f.TypeAsString == "TaxonomyFieldTypeMulti";
            if (Guid.TryParse(A("ID"), out var id))
            {
                f.Id = id;
            }

            return f;
        }
    }

    internal class ChangeRecord
    {
        public long Ticks, Seq;
        public int ItemId;
        public ChangeType Type;
    }

    internal class ListData : Securable
    {
        public Guid Id = Guid.NewGuid();
        public WebData Web;
        public string Title, Url;
        public int Template = 100;
        public List<FieldData> Fields = new List<FieldData>();
        public List<ItemData> Items = new List<ItemData>();
        public int NextItemId = 1;
        public List<ContentTypeData> ContentTypes = new List<ContentTypeData>();
        public bool EnableVersioning, EnableMinorVersions;
        public DraftVisibilityType DraftVisibility = DraftVisibilityType.Reader;
        public string ViewQuery = "";
        public Dictionary<string, object> RootProperties = new Dictionary<string, object>();
        public List<ChangeRecord> Changes = new List<ChangeRecord>();
        public long Seq;

        public override Securable Parent => Web;
        public override SiteData Site => Web.SiteData;
        public bool IsLibrary => Template == 101;

        public ListData()
        {
            foreach (var f in new[] { "ID:Counter", "Title:Text", "Created:DateTime", "Modified:DateTime", "FileRef:Lookup", "FileDirRef:Lookup", "FileLeafRef:File", "FSObjType:Lookup", "ContentType:Computed" })
            {
                var p = f.Split(':');
                Fields.Add(new FieldData { Owner = this, InternalName = p[0], Title = p[0], TypeAsString = p[1], ReadOnly = p[0] != "Title" });
            }
        }

        public FieldData Field(string nameOrTitle) =>
            Fields.FirstOrDefault(f => f.InternalName == nameOrTitle) ?? Fields.FirstOrDefault(f => f.Title == nameOrTitle);

        public void LogChange(int itemId, ChangeType type)
        {
            Changes.Add(new ChangeRecord { Ticks = DateTime.UtcNow.Ticks, Seq = ++Seq, ItemId = itemId, Type = type });
            InMemorySharePoint.NotifySubscribers(this);
        }

        public string Token(long ticks, long seq) => $"1;3;{Id};{ticks};{seq}";

        public string CurrentToken => Changes.Count == 0 ? Token(DateTime.UtcNow.Ticks, 0) : Token(Changes.Last().Ticks, Seq);

        /// <summary>Adds the item (file, folder or list item) under folder (list-relative, may be null) and logs the add.</summary>
        public ItemData Add(ItemData item, string folder, string leafName)
        {
            item.List = this;
            item.Id = NextItemId++;
            var dir = string.IsNullOrEmpty(folder) ? Url : Url + "/" + folder.Trim('/');
            var now = DateTime.UtcNow;
            var v = item.Values;
            v["ID"] = item.Id;
            v["FileDirRef"] = dir;
            v["FileLeafRef"] = leafName ?? (item.IsFolder ? "Folder" + item.Id : IsLibrary ? "File" + item.Id : item.Id + "_.000");
            v["FileRef"] = dir + "/" + v["FileLeafRef"];
            v["FSObjType"] = item.IsFolder ? "1" : "0";
            v["Created"] = now;
            v["Modified"] = now;
            foreach (var f in Fields.Where(f => f.DefaultValue != null && !v.ContainsKey(f.InternalName)))
            {
                v[f.InternalName] = Normalize(f, f.DefaultValue);
            }

            item.Minor = EnableVersioning && EnableMinorVersions && !item.IsFolder ? 1 : 0;
            item.Major = item.Minor == 1 ? 0 : 1;
            item.PublishedLabel = item.Minor == 0 ? "1.0" : null;
            Items.Add(item);
            LogChange(item.Id, ChangeType.Add);
            return item;
        }

        /// <summary>Converts a written value to the shape the field type reads back as.</summary>
        public object Normalize(FieldData field, object value)
        {
            if (value is JValue j)
            {
                value = j.Value;
            }

            if (value == null || field == null)
            {
                return value;
            }

            switch (field.TypeAsString)
            {
                case "Number":
                case "Currency":
                    return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                case "DateTime":
                    var date = Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
                    return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
                case "Boolean":
                    return value is string s ? s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(value);
                case "User":
                    return value is int id ? new FieldUserValue { LookupId = id } : value;
                case "MultiChoice":
                    return value is IEnumerable<string> e ? e.ToArray() : value;
                case "Text":
                case "Note":
                case "Choice":
                    return value.ToString();
                default:
                    return value;
            }
        }
    }

    internal class VersionData
    {
        public int Major, Minor;
        public DateTime Created;
        public string Label => Major + "." + Minor;
    }

    internal class ItemData : Securable
    {
        public int Id;
        public ListData List;
        public bool IsFolder;
        public string Content;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public int Major, Minor;
        public bool CheckedOut;
        public string PublishedLabel;
        public List<VersionData> History = new List<VersionData>();

        public override Securable Parent => List;
        public override SiteData Site => List.Site;
        public string Label => Major + "." + Minor;
        public DateTime Modified => Values.TryGetValue("Modified", out var m) && m is DateTime d ? d : DateTime.MinValue;

        /// <summary>Keeps the current version in the history and moves to the given one.</summary>
        public void NewVersion(int major, int minor)
        {
            History.Add(new VersionData { Major = Major, Minor = Minor, Created = Modified });
            Major = major;
            Minor = minor;
            Values["Modified"] = DateTime.UtcNow;
        }

        /// <summary>An edit: a minor version with minor versioning, a published major one with major versioning only.</summary>
        public void Edited()
        {
            if (!List.EnableVersioning)
            {
                Values["Modified"] = DateTime.UtcNow;
                return;
            }

            if (List.EnableMinorVersions && List.IsLibrary)
            {
                NewVersion(Major, Minor + 1);
            }
            else
            {
                NewVersion(Major + 1, 0);
                PublishedLabel = Label;
            }
        }
    }

    internal class TermSetData
    {
        public Guid Id;
        public string Name;
        public List<TermData> Terms = new List<TermData>();
    }

    internal class TermData
    {
        public Guid Id;
        public string Name;
        public bool IsDeprecated, IsAvailableForTagging = true;
        public TermSetData Set;
        public List<TermData> Terms = new List<TermData>();

        public IEnumerable<TermData> Descendants => Terms.SelectMany(t => new[] { t }.Concat(t.Descendants));
    }

    internal class TermStoreData
    {
        public Guid Id = Guid.NewGuid();
        public string Name = "Managed Metadata Service";
        public bool IsOnline = true;
        public int DefaultLanguage = 1033;
        public List<TermSetData> Sets = new List<TermSetData>();

        public IEnumerable<TermData> AllTerms => Sets.SelectMany(s => s.Terms.SelectMany(t => new[] { t }.Concat(t.Descendants)));
    }

    /// <summary>
    /// The in-memory SharePoint behind the client stand-in: seeding for tests and the host, and the outbox
    /// that Utility.SendEmail writes to. Site URLs are matched without their port.
    /// </summary>
    public static partial class InMemorySharePoint
    {
        internal static readonly object Sync = new object();

        /// <summary>The taxonomy feature (TaxonomyFieldAdded) that new site collections have active.</summary>
        private static readonly Guid TaxonomyFeature = new Guid("73ef14b1-13a9-416b-a9b5-ececa2b0604c");
        internal static List<SiteData> Sites = new List<SiteData>();
        internal static List<DirectoryUser> Directory = new List<DirectoryUser>();
        internal static TermStoreData TermStore = new TermStoreData();

        /// <summary>Mails sent with Utility.SendEmail, oldest first.</summary>
        public static List<EmailProperties> Outbox { get; } = new List<EmailProperties>();

        /// <summary>Apps available in the app catalog (AppManager.Install takes them from here).</summary>
        public static List<AppData> AppCatalog { get; } = new List<AppData>();

        public static void Reset()
        {
            lock (Sync)
            {
                Sites.Clear();
                webs.Clear();
                Directory.Clear();
                TermStore = new TermStoreData();
                Outbox.Clear();
                AppCatalog.Clear();
                Subscriptions.Clear();
                TenantId = null;
            }
        }

        public static void AddUser(string loginName, string email = null, string title = null)
        {
            Directory.Add(new DirectoryUser { Login = loginName, Email = email, Title = title ?? loginName });
        }

        /// <summary>Creates a site collection with its root web and the Owners/Members/Visitors groups; the owner becomes site admin.</summary>
        public static void AddSite(string url, string title = null, string owner = null, uint lcid = 1033, string template = "STS#0")
        {
            lock (Sync)
            {
                url = url.TrimEnd('/');
                var site = new SiteData { Url = url, Template = template, Lcid = lcid };
                site.Features.Add(TaxonomyFeature);

                var t = (template ?? "STS#0").Split('#');
                var web = new WebData
                {
                    SiteData = site, Url = url, Title = title ?? url, Language = lcid, WebTemplate = t[0],
                    Configuration = t.Length > 1 ? short.Parse(t[1]) : (short)0, Unique = true,
                };
                web.UILanguages.Add((int)lcid);
                web.TitleResource[Culture(lcid)] = web.Title;
                web.ContentTypes.Add(new ContentTypeData { Id = "0x01", Name = "Item" });
                web.ContentTypes.Add(new ContentTypeData { Id = "0x0101", Name = "Document" });
                web.Owners = site.AddGroup(web.Title + " Owners");
                web.Members = site.AddGroup(web.Title + " Members");
                web.Visitors = site.AddGroup(web.Title + " Visitors");
                web.Grant(web.Owners.Id, RoleType.Administrator);
                web.Grant(web.Members.Id, RoleType.Editor);
                web.Grant(web.Visitors.Id, RoleType.Reader);
                site.RootWeb = web;
                Sites.RemoveAll(s => Key(s.Url) == Key(url));
                Sites.Add(site);
                if (owner != null)
                {
                    site.AddAdmin(owner);
                }
            }
        }

        /// <summary>Adds a sub web (inheriting permissions) under the web that contains url.</summary>
        public static void AddWeb(string url, string title = null)
        {
            lock (Sync)
            {
                var parent = FindWeb(url, false) ?? throw new ArgumentException("No site for " + url);
                AllWebs().Add(new WebData
                {
                    SiteData = parent.SiteData, ParentWeb = parent, Url = url.TrimEnd('/'), Title = title ?? url,
                    Language = parent.Language, Owners = parent.Owners, Members = parent.Members, Visitors = parent.Visitors,
                    UILanguages = parent.UILanguages.ToList(), ContentTypes = parent.ContentTypes.ToList(),
                });
            }
        }

        /// <summary>Adds a list (template 100) or document library (101); url is web-relative, by default Lists/title or title.</summary>
        public static Guid AddList(string webUrl, string title, int template = 100, string url = null, bool enableVersioning = false, bool enableMinorVersions = false)
        {
            lock (Sync)
            {
                var web = FindWeb(webUrl, true) ?? throw new ArgumentException("No web at " + webUrl);
                return CreateList(web, title, template, url, enableVersioning, enableMinorVersions).Id;
            }
        }

        public static void AddField(string webUrl, string listTitle, string schemaXml)
        {
            lock (Sync)
            {
                var list = GetList(webUrl, listTitle);
                var field = FieldData.FromSchema(schemaXml);
                field.Owner = list;
                list.Fields.Add(field);
            }
        }

        /// <summary>Adds an item (file in a library) with field values; folder is list-relative. Returns its ID.</summary>
        public static int AddItem(string webUrl, string listTitle, IDictionary<string, object> values, string name = null, string folder = null, bool isFolder = false)
        {
            lock (Sync)
            {
                var list = GetList(webUrl, listTitle);
                var item = new ItemData { IsFolder = isFolder };
                foreach (var v in values ?? new Dictionary<string, object>())
                {
                    item.Values[v.Key] = list.Normalize(list.Field(v.Key), Plain(v.Value));
                }

                return list.Add(item, folder, name).Id;
            }
        }

        /// <summary>Puts a directory user into a site group; group is "Owners", "Members", "Visitors" or a group title.</summary>
        public static void AddGroupMember(string webUrl, string group, string login)
        {
            lock (Sync)
            {
                var web = FindWeb(webUrl, true);
                var g = group == "Owners" ? web.Owners : group == "Members" ? web.Members : group == "Visitors" ? web.Visitors
                    : web.SiteData.Groups.FirstOrDefault(x => x.Title == group) ?? web.SiteData.AddGroup(group);
                var user = web.SiteData.EnsureUser(login) ?? throw new ArgumentException("Unknown user " + login);
                if (!g.Users.Contains(user))
                {
                    g.Users.Add(user);
                }
            }
        }

        /// <summary>Gives a user a role on a web, or on a list of it when listTitle is given (breaking inheritance).</summary>
        public static void Grant(string webUrl, string login, RoleType role, string listTitle = null)
        {
            lock (Sync)
            {
                var web = FindWeb(webUrl, true);
                Securable target = listTitle == null ? (Securable)web : GetList(webUrl, listTitle);
                if (!target.Unique)
                {
                    target.BreakInheritance(true);
                }

                target.Grant((web.SiteData.EnsureUser(login) ?? throw new ArgumentException("Unknown user " + login)).Id, role);
            }
        }

        public static Guid AddTermSet(string name, Guid? id = null)
        {
            var set = new TermSetData { Id = id ?? Guid.NewGuid(), Name = name };
            TermStore.Sets.Add(set);
            return set.Id;
        }

        /// <summary>Adds a term under a term set or under a term (parentId is either).</summary>
        public static Guid AddTerm(Guid parentId, string name, Guid? id = null)
        {
            var set = TermStore.Sets.FirstOrDefault(s => s.Id == parentId);
            var parent = TermStore.AllTerms.FirstOrDefault(t => t.Id == parentId);
            var term = new TermData { Id = id ?? Guid.NewGuid(), Name = name, Set = set ?? parent?.Set ?? throw new ArgumentException("No term set or term " + parentId) };
            (set?.Terms ?? parent.Terms).Add(term);
            return term.Id;
        }

        /// <summary>Seeds from a JSON file (format: see SeedJson).</summary>
        public static void Seed(string jsonFile) => SeedJson(System.IO.File.ReadAllText(jsonFile));

        /// <summary>
        /// Seeds from JSON: { "tenantId": "...", "users": [{login,email,title}], "apps": [{id,title}], "termSets": [{id,name,terms:[{id,name,terms}]}],
        /// "sites": [{url,title,owner,admins:[],lcid,template,features:[guid],members:{Owners:[],Members:[],Visitors:[]},
        /// permissions:{login:RoleType}, lists:[{title,url,template,versioning,minorVersions,fields:[schemaXml],permissions,
        /// items:[{name,folder,isFolder,values:{},properties:{}}]}], webs:[{url,title,permissions,lists,webs}]}] }.
        /// </summary>
        public static void SeedJson(string json)
        {
            var seed = JsonConvert.DeserializeObject<SeedData>(json);
            TenantId = seed.TenantId ?? TenantId;
            foreach (var u in seed.Users ?? new List<DirectoryUser>())
            {
                AddUser(u.Login, u.Email, u.Title);
            }

            AppCatalog.AddRange(seed.Apps ?? new List<AppData>());
            foreach (var s in seed.TermSets ?? new List<SeedTerm>())
            {
                SeedTerms(AddTermSet(s.Name, s.Id), s.Terms);
            }

            foreach (var s in seed.Sites ?? new List<SeedSite>())
            {
                AddSite(s.Url, s.Title, s.Owner, s.Lcid ?? 1033, s.Template ?? "STS#0");
                var site = FindWeb(s.Url, true).SiteData;
                foreach (var a in s.Admins ?? new List<string>())
                {
                    site.AddAdmin(a);
                }

                site.Features.AddRange(s.Features ?? new List<Guid>());
                foreach (var m in s.Members ?? new Dictionary<string, List<string>>())
                {
                    m.Value.ForEach(login => AddGroupMember(s.Url, m.Key, login));
                }

                SeedContent(s);
            }
        }

        private static void SeedContent(SeedWeb w)
        {
            foreach (var p in w.Permissions ?? new Dictionary<string, RoleType>())
            {
                Grant(w.Url, p.Key, p.Value);
            }

            foreach (var l in w.Lists ?? new List<SeedList>())
            {
                AddList(w.Url, l.Title, l.Template ?? 100, l.Url, l.Versioning, l.MinorVersions);
                (l.Fields ?? new List<string>()).ForEach(f => AddField(w.Url, l.Title, f));
                foreach (var p in l.Permissions ?? new Dictionary<string, RoleType>())
                {
                    Grant(w.Url, p.Key, p.Value, l.Title);
                }

                foreach (var i in l.Items ?? new List<SeedItem>())
                {
                    var id = AddItem(w.Url, l.Title, i.Values, i.Name, i.Folder, i.IsFolder);
                    var item = GetList(w.Url, l.Title).Items.First(x => x.Id == id);
                    item.Content = i.Content;
                    foreach (var p in i.Properties ?? new Dictionary<string, object>())
                    {
                        item.Properties[p.Key] = Plain(p.Value);
                    }
                }
            }

            foreach (var sub in w.Webs ?? new List<SeedWeb>())
            {
                AddWeb(sub.Url, sub.Title);
                SeedContent(sub);
            }
        }

        private static void SeedTerms(Guid parent, List<SeedTerm> terms)
        {
            foreach (var t in terms ?? new List<SeedTerm>())
            {
                SeedTerms(AddTerm(parent, t.Name, t.Id), t.Terms);
            }
        }

        /// <summary>A JSON seed value as a plain value (an array as string[]).</summary>
        private static object Plain(object value) => value is JArray a ? a.ToObject<string[]>() : value is JValue v ? v.Value : value;

        internal static bool IsKnownUser(string name) => FindDirectoryUser(name) != null;

        /// <summary>Installs an app of the catalog on the web; a second install fails.</summary>
        internal static void InstallApp(string webUrl, Guid id)
        {
            lock (Sync)
            {
                var web = FindWeb(webUrl, true) ?? throw new ServerException("404 NOT FOUND: no web at " + webUrl);
                var app = AppCatalog.FirstOrDefault(a => a.Id == id) ?? throw new ServerException("The app " + id + " is not in the app catalog.");
                if (web.Apps.Any(a => a.Id == id))
                {
                    throw new ServerException("An instance of this App already exists at the specified location.");
                }

                // As in SharePoint, the instance is installing first and installed a moment later.
                var instance = new AppData { Id = id, Title = app.Title, Status = AppInstanceStatus.Installing };
                web.Apps.Add(instance);
                System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => { lock (Sync) instance.Status = AppInstanceStatus.Installed; });
            }
        }

        /// <summary>The text content of a file in a library (by title or web-relative URL) of a web.</summary>
        internal static string ReadFile(string webUrl, string library, string fileName)
        {
            lock (Sync)
            {
                var web = FindWeb(webUrl, true) ?? throw new ServerException("404 NOT FOUND: no web at " + webUrl);
                var list = web.Lists.FirstOrDefault(l => l.Title == library || l.Url.EndsWith("/" + library.Trim('/'), StringComparison.OrdinalIgnoreCase))
                    ?? throw new ServerException("List '" + library + "' does not exist at " + webUrl);
                return list.Items.FirstOrDefault(i => (string)i.Values["FileLeafRef"] == fileName)?.Content ?? throw new ServerException("File Not Found: " + fileName);
            }
        }

        internal static string Norm(string login)
        {
            var s = login ?? "";
            return s.Substring(s.LastIndexOf('|') + 1).ToLowerInvariant();
        }

        internal static DirectoryUser FindDirectoryUser(string name)
        {
            var n = Norm(name);
            return Directory.FirstOrDefault(d => Norm(d.Login) == n || string.Equals(d.Email, name, StringComparison.OrdinalIgnoreCase) || string.Equals(d.Email, n, StringComparison.OrdinalIgnoreCase));
        }

        internal static string Culture(uint lcid) => System.Globalization.CultureInfo.GetCultureInfo((int)lcid).Name;

        /// <summary>Host and path, lowercased and decoded, without port and trailing slash.</summary>
        internal static string Key(string url)
        {
            var u = new Uri(url);
            return (u.Host + Uri.UnescapeDataString(u.AbsolutePath).TrimEnd('/')).ToLowerInvariant();
        }

        internal static List<WebData> AllWebs() => webs;

        private static readonly List<WebData> webs = new List<WebData>();

        internal static IEnumerable<WebData> Webs => Sites.Select(s => s.RootWeb).Concat(webs.Where(w => Sites.Contains(w.SiteData)));

        /// <summary>The web at url (exact), or the deepest web containing url.</summary>
        internal static WebData FindWeb(string url, bool exact)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                return null;
            }

            var key = Key(url);
            return exact
                ? Webs.FirstOrDefault(w => Key(w.Url) == key)
                : Webs.Where(w => key == Key(w.Url) || key.StartsWith(Key(w.Url) + "/")).OrderByDescending(w => w.Url.Length).FirstOrDefault();
        }

        internal static ListData CreateList(WebData web, string title, int template, string url, bool versioning, bool minor)
        {
            url = url ?? (template == 101 ? title : "Lists/" + title);
            var list = new ListData
            {
                Web = web, Title = title, Template = template, EnableVersioning = versioning, EnableMinorVersions = minor,
                Url = web.ServerRelativeUrl.TrimEnd('/') + "/" + url.Trim('/'),
            };
            list.ContentTypes.Add(web.ContentTypes.First(c => c.Id == (template == 101 ? "0x0101" : "0x01")));
            web.Lists.Add(list);
            return list;
        }

        private static ListData GetList(string webUrl, string title) =>
            FindWeb(webUrl, true)?.Lists.FirstOrDefault(l => l.Title == title) ?? throw new ArgumentException($"No list '{title}' at {webUrl}");

        private class SeedData
        {
            public string TenantId;
            public List<DirectoryUser> Users;
            public List<AppData> Apps;
            public List<SeedTerm> TermSets;
            public List<SeedSite> Sites;
        }

        private class SeedTerm
        {
            public Guid? Id;
            public string Name;
            public List<SeedTerm> Terms;
        }

        private class SeedWeb
        {
            public string Url, Title;
            public Dictionary<string, RoleType> Permissions;
            public List<SeedList> Lists;
            public List<SeedWeb> Webs;
        }

        private class SeedSite : SeedWeb
        {
            public string Owner, Template;
            public uint? Lcid;
            public List<string> Admins;
            public List<Guid> Features;
            public Dictionary<string, List<string>> Members;
        }

        private class SeedList
        {
            public string Title, Url;
            public int? Template;
            public bool Versioning, MinorVersions;
            public List<string> Fields;
            public Dictionary<string, RoleType> Permissions;
            public List<SeedItem> Items;
        }

        private class SeedItem
        {
            public string Name, Folder, Content;
            public bool IsFolder;
            public Dictionary<string, object> Values, Properties;
        }
    }
}
