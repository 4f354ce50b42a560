// Stand-in for SharePoint's client library (CSOM), written for this project: the change log of a
// list (ChangeQuery, GetChanges, change tokens "1;3;{listId};{ticks};{sequence}").
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ChangeType { NoChange, Add, Update, DeleteObject, Rename, MoveAway, MoveInto, Restore, SystemUpdate }

    public class ChangeToken
    {
        public string StringValue { get; set; }
    }

    public class ChangeQuery
    {
        /// <summary>
        /// This stub's constructor sets only the Item and File object types and the seven
        /// change-type flags shown; CSOM's ChangeQuery also has flags for lists, webs, folders,
        /// fields and other object types, which the same first argument switches on.
        /// </summary>
        public ChangeQuery(bool allChangeObjectTypes, bool allChangeTypes)
        {
            Item = File = allChangeObjectTypes;
            Add = Update = DeleteObject = Rename = Move = Restore = SystemUpdate = allChangeTypes;
        }

        public bool Item { get; set; }
        public bool File { get; set; }
        public bool RecursiveAll { get; set; }
        public bool Add { get; set; }
        public bool Move { get; set; }
        public bool Rename { get; set; }
        public bool Restore { get; set; }
        public bool Update { get; set; }
        public bool SystemUpdate { get; set; }
        public bool SecurityPolicy { get; set; }
        public bool DeleteObject { get; set; }
        public ChangeToken ChangeTokenStart { get; set; }
        /// <summary>0, the client default, lets the server return its default of 1000 changes.</summary>
        public long FetchLimit { get; set; }

        internal bool Wants(ChangeType type)
        {
            switch (type)
            {
                case ChangeType.Add: return Add;
                case ChangeType.Update: return Update;
                case ChangeType.SystemUpdate: return SystemUpdate;
                case ChangeType.DeleteObject: return DeleteObject;
                case ChangeType.Rename: return Rename;
                case ChangeType.Restore: return Restore;
                case ChangeType.MoveAway:
                case ChangeType.MoveInto: return Move;
                default: return false;
            }
        }
    }

    public class Change
    {
        public ChangeToken ChangeToken { get; internal set; }
        public ChangeType ChangeType { get; internal set; }
    }

    /// <summary>
    /// ChangeItem here carries only ItemId; CSOM's ChangeItem also exposes properties such as
    /// ListId and WebId.
    /// </summary>
    public class ChangeItem : Change
    {
        public int ItemId { get; internal set; }
    }

    public class ChangeCollection : ClientObjectCollection<Change>
    {
        internal ChangeCollection() { }

        /// <summary>The item changes after the start token (by sequence, or by time for a token with sequence -1), at most FetchLimit.</summary>
        internal static ChangeCollection For(ClientRuntimeContext ctx, ListData list, ChangeQuery q)
        {
            var start = q.ChangeTokenStart?.StringValue;
            var wants = Enum.GetValues(typeof(ChangeType)).Cast<ChangeType>().Where(q.Wants).ToList();
            var items = q.Item || q.File;
            var limit = q.FetchLimit > 0 ? q.FetchLimit : 1000;
            return new ChangeCollection
            {
                ctx = ctx,
                frozen = true,
                source = () =>
                {
                    long ticks = 0, seq = 0;
                    if (start != null)
                    {
                        var p = start.Split(';');
                        if (p.Length != 5 || !Guid.TryParse(p[2], out var id) || id != list.Id || !long.TryParse(p[3], out ticks) || !long.TryParse(p[4], out seq))
                        {
                            throw new ServerException("Specified argument was out of the range of valid values.\r\nParameter name: changeToken");
                        }
                    }

                    return list.Changes.Where(c => items && wants.Contains(c.Type) && (seq >= 0 ? c.Seq > seq : c.Ticks > ticks)).Take((int)Math.Min(limit, int.MaxValue))
                        .Select(c => new ChangeItem { ItemId = c.ItemId, ChangeType = c.Type, ChangeToken = new ChangeToken { StringValue = list.Token(c.Ticks, c.Seq) } });
                },
            };
        }
    }
}
