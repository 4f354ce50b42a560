// Stands in for SharePoint Server's object model (written for this project): the configuration store of one farm.
// Every persisted object lives in memory in SPFarm.Local; Update() stores it, Delete() removes it with its children,
// and lookups (GetValue, GetChild, GetObject, the child collections) find the stored objects. When the setting
// "FarmFile" names a file, the store is also kept there, so that several processes see the same farm (FarmStore.cs).
// Settings are read from the environment variable "SP_<name>" first, then from the appSettings key "<name>".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    public enum SPObjectStatus
    {
        Online,
        Disabled,
        Provisioning
    }

    public class SPPersistedObject
    {
        [Persisted] private Guid id = Guid.NewGuid();
        [Persisted] private string name = string.Empty;
        [Persisted] private SPPersistedObject parent;
        [Persisted] private SPObjectStatus status;

        protected SPPersistedObject()
        {
        }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            Name = name;
            this.parent = parent;
        }

        public Guid Id
        {
            get => id;
            internal set => id = value;
        }

        public string Name
        {
            get => name;
            set => name = value ?? string.Empty;
        }

        public SPPersistedObject Parent => parent;

        public SPFarm Farm => SPFarm.Local;

        public SPObjectStatus Status
        {
            get => status;
            set => status = value;
        }

        public virtual string TypeName => GetType().Name;

        public virtual string DisplayName => Name;

        internal bool IsStored => SPFarm.Local.Contains(this);

        public virtual void Update()
        {
            SPFarm.Local.Store(this);
        }

        public virtual void Update(bool ensure)
        {
            Update();
        }

        public virtual void Delete()
        {
            SPFarm.Local.Remove(this);
        }

        public virtual void Provision()
        {
            Status = SPObjectStatus.Online;
            Update();
        }

        public virtual void Unprovision()
        {
            Status = SPObjectStatus.Disabled;
            if (IsStored)
                Update();
        }

        public T GetChild<T>(string name) where T : SPPersistedObject
        {
            return SPFarm.Local.Children<T>(this).FirstOrDefault(o => NameIs(o, name));
        }

        internal static bool NameIs(SPPersistedObject o, string name)
        {
            return string.Equals(o.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return GetType().Name + " Name=" + Name;
        }
    }

    /// <summary>A live view of the stored children of one object that are of type T.</summary>
    public sealed class SPPersistedChildCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        private readonly SPPersistedObject owner;

        internal SPPersistedChildCollection(SPPersistedObject owner)
        {
            this.owner = owner;
        }

        public T this[Guid id] => this.FirstOrDefault(o => o.Id == id);

        public U GetValue<U>() where U : T
        {
            return this.OfType<U>().FirstOrDefault();
        }

        public U GetValue<U>(string name) where U : T
        {
            return this.OfType<U>().FirstOrDefault(o => SPPersistedObject.NameIs(o, name));
        }

        public void Add(T item)
        {
            item.Update();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return SPFarm.Local.Children<T>(owner).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SPFarm : SPPersistedObject
    {
        private static readonly object Sync = new object();
        private static SPFarm local;
        [Persisted] internal List<SPFeatureDefinition> ActiveFeatures = new List<SPFeatureDefinition>();
        private readonly List<SPPersistedObject> objects = new List<SPPersistedObject>();
        private FarmStore store;

        private SPFarm()
            : base(string.Empty, null)
        {
        }

        /// <summary>The one farm. Its id comes from the setting "FarmId", else from the machine name, so that it
        /// stays the same from run to run (the tenant rows of the database are keyed by it).</summary>
        public static SPFarm Local
        {
            get
            {
                lock (Sync)
                {
                    // SharePoint returns null here on a machine that is not joined to a farm. This
                    // stub never does: on first use it builds a farm whose only server is this
                    // machine, as SingleServerFarm, with a web service and a proxy group, unless
                    // the farm file already holds stored objects.
                    if (local == null)
                    {
                        local = new SPFarm();
                        local.Id = Settings.Get("FarmId") is string id ? new Guid(id) : NameGuid("SPFarm:" + Environment.MachineName);
                        local.objects.Add(local);
                        local.store = FarmStore.Open(local);
                        if (local.objects.Count == 1)
                            local.Create();
                    }

                    local.store?.Refresh();
                    return local;
                }
            }
        }

        public SPPersistedChildCollection<SPService> Services => new SPPersistedChildCollection<SPService>(this);

        public SPPersistedChildCollection<SPServiceProxy> ServiceProxies => new SPPersistedChildCollection<SPServiceProxy>(this);

        public SPPersistedChildCollection<SPServer> Servers => new SPPersistedChildCollection<SPServer>(this);

        /// <summary>Features activated at farm scope.</summary>
        public SPFeatureCollection Features => new SPFeatureCollection(this);

        internal List<SPPersistedObject> Objects => objects;

        public SPPersistedObject GetObject(string name, Guid parentId, Type type)
        {
            return All<SPPersistedObject>().FirstOrDefault(o =>
                o.GetType() == type && (o.Parent?.Id ?? Guid.Empty) == parentId && NameIs(o, name));
        }

        internal IEnumerable<T> All<T>() where T : SPPersistedObject
        {
            lock (Sync)
                return objects.OfType<T>().ToList();
        }

        internal IEnumerable<T> Children<T>(SPPersistedObject owner) where T : SPPersistedObject
        {
            return All<T>().Where(o => o.Parent != null && o.Parent.Id == owner.Id);
        }

        internal SPPersistedObject Find(Guid id)
        {
            return All<SPPersistedObject>().FirstOrDefault(o => o.Id == id);
        }

        internal bool Contains(SPPersistedObject o)
        {
            lock (Sync)
                return objects.Any(x => x.Id == o.Id);
        }

        internal void Store(SPPersistedObject o)
        {
            lock (Sync)
            {
                if (o.Parent != null && !Contains(o.Parent))
                    throw new InvalidOperationException("The parent of " + o + " is not stored in the farm.");
                // Objects are matched by id alone, so a second object with the same type, parent
                // and name is stored beside the first. SharePoint throws
                // SPDuplicateObjectException for that.
                var index = objects.FindIndex(x => x.Id == o.Id);
                if (index < 0)
                    objects.Add(o);
                else
                    objects[index] = o;
                store?.Save();
            }
        }

        internal void Remove(SPPersistedObject o)
        {
            lock (Sync)
            {
                var removed = new HashSet<Guid> { o.Id };
                bool more = true;
                while (more)
                    more = objects.Where(x => x.Parent != null && removed.Contains(x.Parent.Id)).Count(x => removed.Add(x.Id)) > 0;
                objects.RemoveAll(x => removed.Contains(x.Id));
                store?.Save();
            }
        }

        private void Create()
        {
            objects.Add(new SPServer(Environment.MachineName, this, SPServerRole.SingleServerFarm));
            objects.Add(new SPWebService(this));
            objects.Add(new SPServiceApplicationProxyGroup(this));
            store?.Save();
        }

        internal static Guid NameGuid(string text)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    public enum SPServerRole
    {
        Invalid,
        WebFrontEnd,
        Application,
        SingleServer,
        Custom,
        DistributedCache,
        Search,
        WebFrontEndWithDistributedCache,
        SingleServerFarm,
        ApplicationWithSearch
    }

    public sealed class SPServer : SPPersistedObject
    {
        [Persisted] private SPServerRole role;

        private SPServer()
        {
        }

        internal SPServer(string name, SPFarm farm, SPServerRole role)
            : base(name, farm)
        {
            this.role = role;
        }

        /// <summary>This machine's server in the farm.</summary>
        public static SPServer Local => SPFarm.Local.Servers.FirstOrDefault(s => NameIs(s, Environment.MachineName));

        public SPServerRole Role => role;

        public string Address => Name;

        public SPPersistedChildCollection<SPServiceInstance> ServiceInstances => new SPPersistedChildCollection<SPServiceInstance>(this);
    }

    internal static class Settings
    {
        public static string Get(string name)
        {
            var value = Environment.GetEnvironmentVariable("SP_" + name);
            if (string.IsNullOrEmpty(value))
                value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
