// Stand-in for SharePoint's client library (CSOM), written for this project: lists, items, fields,
// folders, files with versions, views, content types and the CAML queries the project builds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }

    public enum CheckOutType { Online, Offline, None }

    public enum CheckinType { MinorCheckIn, MajorCheckIn, OverwriteCheckIn }

    public enum FileLevel { Published = 1, Draft = 2, Checkout = 255 }

    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1 }

    public enum DraftVisibilityType { Reader, Author, Approver }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public int TemplateType { get; set; }
    }

    /// <summary>
    /// Has no members in this stub, so nothing can set a folder, leaf name or object type for a new
    /// item. CSOM's class carries FolderUrl, LeafName and UnderlyingObjectType, which SharePoint
    /// uses to place the item and to create folders.
    /// </summary>
    public class ListItemCreationInformation { }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection() { }

        internal Func<WebData> web;

        public List GetByTitle(string title) => ctx.Lazy<List>(() => web().Lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)));

        public List GetById(Guid id) => ctx.Lazy<List>(() => web().Lists.FirstOrDefault(l => l.Id == id));

        /// <summary>Creates the list at once; a title that is taken fails at ExecuteQuery.</summary>
        public List Add(ListCreationInformation parameters)
        {
            var w = web();
            var existing = w.Lists.FirstOrDefault(l => string.Equals(l.Title, parameters.Title, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                ctx.Enqueue(() => throw new ServerException("A list, survey, discussion board, or document library with the specified title already exists in this Web site."));
                return ctx.Wrap<List>(existing);
            }

            return ctx.Wrap<List>(InMemorySharePoint.CreateList(w, parameters.Title, parameters.TemplateType, null, false, false));
        }
    }

    public class List : ClientObject
    {
        internal ListData L => D<ListData>();
        internal override string MissingMessage => "List does not exist. The page you selected contains a list that does not exist. It may have been deleted by another user.";

        public Guid Id => L.Id;
        public string Title => L.Title;
        public int ItemCount => L.Items.Count;
        public Folder RootFolder => ctx.Lazy<Folder>(() => L);
        public Web ParentWeb => ctx.Wrap<Web>(L.Web);
        public FieldCollection Fields => new FieldCollection { ctx = ctx, list = this, source = () => L.Fields.Select(f => ctx.Wrap<Field>(f)) };
        public ContentTypeCollection ContentTypes => ContentTypeCollection.For(ctx, () => L.ContentTypes, this);
        public DraftVisibilityType DraftVersionVisibility { get => L.DraftVisibility; set => L.DraftVisibility = value; }
        public bool EnableVersioning { get => L.EnableVersioning; set => L.EnableVersioning = value; }
        public bool EnableMinorVersions { get => L.EnableMinorVersions; set => L.EnableMinorVersions = value; }
        public ChangeToken CurrentChangeToken => new ChangeToken { StringValue = L.CurrentToken };
        public View DefaultView => ctx.Lazy<View>(() => L);
        public RoleAssignmentCollection RoleAssignments => new RoleAssignmentCollection { ctx = ctx, data = this, target = () => L };

        /// <summary>
        /// Empty here, because the setters of this stub already write straight into the list data.
        /// In CSOM, changed list properties reach the server only through Update followed by
        /// ExecuteQuery.
        /// </summary>
        public void Update() { }

        public void DeleteObject() => ctx.Enqueue(() => L.Web.Lists.Remove(L));

        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes) => ctx.Enqueue(() =>
        {
            L.BreakInheritance(copyRoleAssignments);
            if (clearSubscopes)
            {
                L.Items.ForEach(i => i.Unique = false);
            }
        });

        public ClientResult<BasePermissions> GetUserEffectivePermissions(string userName) => ctx.Result(() => Web.Effective(L, userName));

        public ListItemCollection GetItems(CamlQuery query)
        {
            var result = new ListItemCollection { ctx = ctx, frozen = true };
            var position = query.ListItemCollectionPosition;
            var viewXml = query.ViewXml;
            result.source = () => Caml.Run(L, viewXml, position, out result.position).Select(i => ctx.Wrap<ListItem>(i));
            return result;
        }

        public ListItem GetItemById(int id) => ctx.Lazy<ListItem>(() => L.Items.FirstOrDefault(i => i.Id == id));

        /// <summary>The item is added to the list by its Update at ExecuteQuery.</summary>
        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            var item = ctx.Wrap<ListItem>(new ItemData { List = L });
            return item;
        }

        public ChangeCollection GetChanges(ChangeQuery query) => ChangeCollection.For(ctx, L, query);
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }

        public static CamlQuery CreateAllItemsQuery() => new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };

        public static CamlQuery CreateAllItemsQuery(int rowLimit) =>
            new CamlQuery { ViewXml = $"<View Scope=\"RecursiveAll\"><Query></Query><RowLimit Paged=\"TRUE\">{rowLimit}</RowLimit></View>" };
    }

    public class ListItemCollectionPosition
    {
        public string PagingInfo { get; set; }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollectionPosition position;

        internal ListItemCollection() { }

        public ListItemCollectionPosition ListItemCollectionPosition
        {
            get
            {
                var unused = Items;
                return position;
            }
        }
    }

    /// <summary>Evaluates View XML: Scope, Where (And, Or, Eq, Neq, Lt, Gt, Leq, Geq, In, IsNull, IsNotNull), RowLimit and paging by ID.</summary>
    internal static class Caml
    {
        public static List<ItemData> Run(ListData list, string viewXml, ListItemCollectionPosition position, out ListItemCollectionPosition next)
        {
            var view = string.IsNullOrWhiteSpace(viewXml) ? new XElement("View") : XElement.Parse(viewXml);
            var scope = (string)view.Attribute("Scope");
            var where = view.Element("Query")?.Element("Where")?.Elements().FirstOrDefault();
            var after = position?.PagingInfo == null ? 0 : int.Parse(position.PagingInfo.Split('=').Last(), CultureInfo.InvariantCulture);
            // Results always come in ID order, and any OrderBy in the query is ignored. SharePoint
            // sorts by the OrderBy fields.
            var items = list.Items.OrderBy(i => i.Id).Where(i => i.Id > after).Where(i =>
                scope == "RecursiveAll" || (scope == "Recursive" ? !i.IsFolder : (string)i.Values["FileDirRef"] == list.Url && (scope != "FilesOnly" || !i.IsFolder)))
                .Where(i => where == null || Match(where, i)).ToList();
            var rowLimit = (int?)view.Element("RowLimit");
            next = null;
            if (rowLimit.HasValue && items.Count > rowLimit.Value)
            {
                items = items.Take(rowLimit.Value).ToList();
                next = new ListItemCollectionPosition { PagingInfo = "Paged=TRUE&p_ID=" + items.Last().Id };
            }

            return items;
        }

        private static bool Match(XElement e, ItemData item)
        {
            var op = e.Name.LocalName;
            if (op == "And" || op == "Or")
            {
                var parts = e.Elements().Select(c => Match(c, item));
                return op == "And" ? parts.All(p => p) : parts.Any(p => p);
            }

            var name = (string)e.Element("FieldRef")?.Attribute("Name");
            item.Values.TryGetValue(name ?? "", out var value);
            if (op == "IsNull" || op == "IsNotNull")
            {
                return (value == null || value as string == "") == (op == "IsNull");
            }

            var values = op == "In" ? e.Element("Values").Elements("Value") : e.Elements("Value");
            var results = values.Select(v => Compare(value, v.Value, (string)v.Attribute("Type"))).ToList();
            switch (op)
            {
                case "Eq":
                case "In": return results.Any(r => r == 0);
                case "Neq": return results.All(r => r != 0);
                case "Lt": return results.Any(r => r < 0);
                case "Gt": return results.Any(r => r > 0);
                case "Leq": return results.Any(r => r <= 0);
                case "Geq": return results.Any(r => r >= 0);
                // Operators outside this list, such as Contains and BeginsWith, throw here,
                // although SharePoint's CAML supports them.
                default: throw new ServerException("Unsupported CAML operator " + op);
            }
        }

        private static int? Compare(object value, string text, string type)
        {
            if (value == null)
            {
                return null;
            }

            var inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "Number":
                case "Integer":
                case "Counter":
                    return Convert.ToDouble(value, inv).CompareTo(double.Parse(text, inv));
                case "DateTime":
                    return Convert.ToDateTime(value, inv).CompareTo(DateTime.Parse(text, inv, DateTimeStyles.AdjustToUniversal));
                case "Boolean":
                    return Convert.ToBoolean(value).CompareTo(text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase));
                default:
                    return string.Compare(Convert.ToString(value, inv), text, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public class ListItem : ClientObject
    {
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>();

        internal ItemData I => D<ItemData>();
        internal override string MissingMessage => "Item does not exist. It may have been deleted by another user.";

        public int Id => I.Id;
        public FileSystemObjectType FileSystemObjectType => I.IsFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File;
        public List ParentList => ctx.Wrap<List>(I.List);
        public File File => ctx.Wrap<File>(I);
        public Folder Folder => ctx.Lazy<Folder>(() => I);
        public PropertyValues Properties => new PropertyValues { ctx = ctx, data = I.Properties };
        public ListItemVersionCollection Versions => ClientObjectCollection<ListItemVersion>.Create<ListItemVersionCollection>(ctx,
            () => new[] { new ListItemVersion { Created = I.Modified } }.Concat(Enumerable.Reverse(I.History).Select(v => new ListItemVersion { Created = v.Created })));

        public Dictionary<string, object> FieldValues
        {
            get
            {
                var values = new Dictionary<string, object>(I.Values);
                foreach (var p in pending)
                {
                    values[p.Key] = p.Value;
                }

                return values;
            }
        }

        public object this[string fieldName]
        {
            get
            {
                if (pending.TryGetValue(fieldName, out var v) || I.Values.TryGetValue(fieldName, out v))
                {
                    return v;
                }

                return I.List.Field(fieldName) != null ? null : throw new InvalidOperationException("The property or field '" + fieldName + "' has not been initialized.");
            }
            set => pending[fieldName] = value;
        }

        /// <summary>Saves the written values at ExecuteQuery; a new item is added, an existing one gets a new version.</summary>
        public void Update() => Save(false);

        /// <summary>Saves the written values without a new version or a new Modified time.</summary>
        public void SystemUpdate() => Save(true);

        private void Save(bool system)
        {
            var values = pending.ToList();
            pending.Clear();
            ctx.Enqueue(() =>
            {
                var item = I;
                var list = item.List;
                var isNew = item.Id == 0;
                if (!isNew && !list.Items.Contains(item))
                {
                    throw new ServerException(MissingMessage);
                }

                foreach (var v in values)
                {
                    var field = list.Field(v.Key) ?? throw new ServerException($"Column '{v.Key}' does not exist. It may have been deleted by another user.");
                    item.Values[field.InternalName] = list.Normalize(field, v.Value);
                }

                if (isNew)
                {
                    list.Add(item, null, null);
                }
                else
                {
                    if (!system)
                    {
                        item.Edited();
                    }

                    list.LogChange(item.Id, system ? ChangeType.SystemUpdate : ChangeType.Update);
                }
            });
        }

        /// <summary>
        /// Removes the item and logs a delete. The returned Guid is created on the spot and names
        /// no recycle bin entry, whereas SharePoint returns the ID of the recycle bin item from
        /// which the item can be restored.
        /// </summary>
        public ClientResult<Guid> Recycle() => ctx.Result(() =>
        {
            I.List.Items.Remove(I);
            I.List.LogChange(I.Id, ChangeType.DeleteObject);
            return Guid.NewGuid();
        });

        public ClientResult<BasePermissions> GetUserEffectivePermissions(string userName) => ctx.Result(() => Web.Effective(I, userName));
    }

    public class ListItemVersion
    {
        public DateTime Created { get; internal set; }
    }

    public class ListItemVersionCollection : ClientObjectCollection<ListItemVersion> { internal ListItemVersionCollection() { } }

    public class FieldUserValue
    {
        public int LookupId { get; set; }
    }

    public class PropertyValues : ClientObject
    {
        public Dictionary<string, object> FieldValues => (Dictionary<string, object>)data;

        public object this[string propertyName]
        {
            get => FieldValues.TryGetValue(propertyName, out var v) ? v : null;
            set => FieldValues[propertyName] = value;
        }
    }

    /// <summary>A list's root folder or a folder item.</summary>
    public class Folder : ClientObject
    {
        internal override string MissingMessage => "File Not Found.";

        private bool IsFolder => Resolve() is ListData || Resolve() is ItemData i && i.IsFolder;

        public string ServerRelativeUrl => IsFolder ? Resolve() is ListData l ? l.Url : (string)((ItemData)data).Values["FileRef"] : throw new ServerException(MissingMessage);
        public string Name => ServerRelativeUrl.Split('/').Last();
        public int ItemCount => Children().Count();
        public PropertyValues Properties => new PropertyValues { ctx = ctx, data = Resolve() is ListData l ? l.RootProperties : D<ItemData>().Properties };
        public ListItem ListItemAllFields => ctx.Lazy<ListItem>(() => Resolve() as ItemData);
        public FolderCollection Folders => ClientObjectCollection<Folder>.Create<FolderCollection>(ctx, () => Children().Where(i => i.IsFolder).Select(i => ctx.Wrap<Folder>(i)));
        public FileCollection Files => ClientObjectCollection<File>.Create<FileCollection>(ctx, () => Children().Where(i => !i.IsFolder).Select(i => ctx.Wrap<File>(i)));

        /// <summary>
        /// Empty here, because writes through Properties go straight into the stored dictionary. In
        /// CSOM, folder property changes are sent only by Update and ExecuteQuery.
        /// </summary>
        public void Update() { }

        /// <summary>
        /// Ignores the property name and tells only whether the target resolves to a list root
        /// folder or a folder item. CSOM's IsPropertyAvailable tells whether that particular
        /// property has been loaded into the client object.
        /// </summary>
        public override bool IsPropertyAvailable(string propertyName) => IsFolder;

        private IEnumerable<ItemData> Children()
        {
            var url = ServerRelativeUrl;
            return (Resolve() as ListData ?? ((ItemData)data).List).Items.Where(i => (string)i.Values["FileDirRef"] == url);
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder> { internal FolderCollection() { } }

    public class FileCollection : ClientObjectCollection<File> { internal FileCollection() { } }

    /// <summary>The file of a library item: major/minor versions, check-out, publishing.</summary>
    public class File : ClientObject
    {
        internal ItemData I => D<ItemData>();

        public bool Exists => I.List.IsLibrary && !I.IsFolder && I.List.Items.Contains(I);
        public string Name => (string)I.Values["FileLeafRef"];
        public ListItem ListItemAllFields => ctx.Wrap<ListItem>(I);
        public int MajorVersion => I.Major;
        public int MinorVersion => I.Minor;
        public DateTime TimeLastModified => I.Modified;
        public CheckOutType CheckOutType => I.CheckedOut ? CheckOutType.Online : CheckOutType.None;
        public FileLevel Level => I.CheckedOut ? FileLevel.Checkout : I.Minor == 0 ? FileLevel.Published : FileLevel.Draft;

        /// <summary>Earlier versions, oldest first, without the current one.</summary>
        public FileVersionCollection Versions => ClientObjectCollection<FileVersion>.Create<FileVersionCollection>(ctx,
            () => I.History.Select(v => new FileVersion { VersionLabel = v.Label, Created = v.Created, IsCurrentVersion = v.Label == I.PublishedLabel }));

        public void CheckOut() => Op(i =>
        {
            if (i.CheckedOut)
            {
                throw new ServerException("The file is checked out for editing.");
            }

            i.CheckedOut = true;
        });

        public void UndoCheckOut() => Op(i => i.CheckedOut = false);

        public void CheckIn(string comment, CheckinType checkInType) => Op(i =>
        {
            if (!i.CheckedOut)
            {
                throw new ServerException("The file is not checked out.");
            }

            i.CheckedOut = false;
            if (checkInType == CheckinType.MajorCheckIn)
            {
                i.NewVersion(i.Major + 1, 0);
                i.PublishedLabel = i.Label;
            }
            else if (checkInType == CheckinType.MinorCheckIn)
            {
                i.NewVersion(i.Major, i.Minor + 1);
            }

            i.List.LogChange(i.Id, ChangeType.Update);
        });

        /// <summary>A draft (x.y) becomes the next major version; a published file stays as it is.</summary>
        public void Publish(string comment) => Op(i =>
        {
            if (i.CheckedOut)
            {
                throw new ServerException("The file is checked out for editing.");
            }

            if (i.Minor == 0)
            {
                return;
            }

            i.NewVersion(i.Major + 1, 0);
            i.PublishedLabel = i.Label;
            i.List.LogChange(i.Id, ChangeType.Update);
        });

        /// <summary>The published major version becomes a draft (x.0 to x.1) and no version is published.</summary>
        public void UnPublish(string comment) => Op(i =>
        {
            if (i.Minor != 0)
            {
                throw new ServerException("This file is not published.");
            }

            i.NewVersion(i.Major, 1);
            i.PublishedLabel = null;
            i.List.LogChange(i.Id, ChangeType.Update);
        });

        public void Update() { }

        private void Op(Action<ItemData> op) => ctx.Enqueue(() =>
        {
            if (!Exists)
            {
                throw new ServerException("File Not Found.");
            }

            op(I);
        });
    }

    public class FileVersion
    {
        public string VersionLabel { get; internal set; }
        public DateTime Created { get; internal set; }
        public bool IsCurrentVersion { get; internal set; }
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion> { internal FileVersionCollection() { } }

    public class View : ClientObject
    {
        public string ViewQuery { get => D<ListData>().ViewQuery; set => D<ListData>().ViewQuery = value; }

        /// <summary>
        /// Empty here, because the ViewQuery setter already changes the stored query. In CSOM, a
        /// new ViewQuery takes effect only after Update and ExecuteQuery.
        /// </summary>
        public void Update() { }
    }

    public class Field : ClientObject
    {
        internal FieldData F => D<FieldData>();
        internal override string MissingMessage => "Column does not exist. It may have been deleted by another user.";

        public Guid Id => F.Id;
        public string InternalName => F.InternalName;
        public string TypeAsString => F.TypeAsString;
        public string EntityPropertyName => F.InternalName;
        public string SchemaXml => F.SchemaXml;
        public string DefaultValue { get => F.DefaultValue; set => F.DefaultValue = value; }
        public bool ReadOnlyField { get => F.ReadOnly; set => F.ReadOnly = value; }
        public UserResource TitleResource => new UserResource(ctx, F.TitleResource, F.Culture, () => F.Title, v => F.Title = v);

        public override ClientObject TypedObject => F.IsTaxonomy ? ctx.CastTo<Taxonomy.TaxonomyField>(this) : (ClientObject)this;

        /// <summary>
        /// Empty here, because DefaultValue, ReadOnlyField and title changes already apply to the
        /// stored field. CSOM sends field changes only through Update and ExecuteQuery.
        /// </summary>
        public void Update() { }

        public void DeleteObject() => ctx.Enqueue(() => F.Owner.Fields.Remove(F));
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal List list;

        internal FieldCollection() { }

        public Field GetByInternalNameOrTitle(string strName) => ctx.Lazy<Field>(() => list.L.Field(strName));

        /// <summary>Adds the field at once; the internal name is Name/StaticName with the hint, else DisplayName, made unique.</summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            var l = list.L;
            var f = FieldData.FromSchema(schemaXml);
            // addToDefaultView and every option other than AddFieldInternalNameHint are ignored
            // here. In SharePoint they add the field to the default view and to content types. The
            // field is also stored at once, not at ExecuteQuery.
            var name = (options & AddFieldOptions.AddFieldInternalNameHint) != 0 ? f.InternalName : (f.Title ?? f.InternalName).Replace(" ", "_x0020_");
            var unique = name;
            for (var n = 0; l.Fields.Any(x => x.InternalName == unique); n++)
            {
                unique = name + n;
            }

            f.InternalName = unique;
            f.Owner = l;
            f.Culture = InMemorySharePoint.Culture(l.Web.Language);
            l.Fields.Add(f);
            return ctx.Wrap<Field>(f);
        }
    }

    public class ContentTypeId
    {
        public string StringValue { get; internal set; }
    }

    public class ContentTypeCreationInformation
    {
        public string Name { get; set; }
    }

    public class ContentType : ClientObject
    {
        public string Name => D<ContentTypeData>().Name;
        public ContentTypeId Id => new ContentTypeId { StringValue = D<ContentTypeData>().Id };
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        private Func<List<ContentTypeData>> owner;

        internal ContentTypeCollection() { }

        internal static ContentTypeCollection For(ClientRuntimeContext ctx, Func<List<ContentTypeData>> owner, ClientObject parent = null) =>
            new ContentTypeCollection { ctx = ctx, owner = owner, source = () => owner().Select(c => ctx.Wrap<ContentType>(c)) };

        public ContentType Add(ContentTypeCreationInformation parameters)
        {
            var ct = new ContentTypeData { Name = parameters.Name, Id = "0x0100" + Guid.NewGuid().ToString("N").ToUpperInvariant() };
            owner().Add(ct);
            return ctx.Wrap<ContentType>(ct);
        }

        public ContentType AddExistingContentType(ContentType contentType)
        {
            ctx.Enqueue(() =>
            {
                var ct = contentType.D<ContentTypeData>();
                if (!owner().Any(c => c.Id == ct.Id))
                {
                    owner().Add(ct);
                }
            });
            return contentType;
        }
    }
}
