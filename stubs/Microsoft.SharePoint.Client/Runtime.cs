// Stand-in for SharePoint's client library (CSOM), written for this project: the client runtime
// (context, client objects, collections, results) over the in-memory SharePoint in Model.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("OfficeDevPnP.Core")]

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class ObjectPath { }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(string url)
        {
            WebRequest = (HttpWebRequest)System.Net.WebRequest.Create(url);
        }

        public HttpWebRequest WebRequest { get; }
        public WebHeaderCollection RequestHeaders => WebRequest.Headers;
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; }
    }

    /// <summary>Holds a value that is filled when the context executes its queue.</summary>
    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<Action> queue = new List<Action>();
        private readonly Dictionary<Tuple<object, Type>, ClientObject> proxies = new Dictionary<Tuple<object, Type>, ClientObject>();

        internal ClientRuntimeContext(string url) { Url = url; }

        public string Url { get; }
        public int RequestTimeout { get; set; } = 180000;
        public ICredentials Credentials { get; set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>Objects are live; a load checks at execution that the object exists and applies collection filters.</summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            // Retrievals are only checked here and used for filters. Properties of the stub's
            // objects read the model live, while in CSOM reading a property that was not loaded
            // throws.
            Enqueue(() =>
            {
                clientObject.Validate();
                foreach (var r in retrievals ?? new Expression<Func<T, object>>[0])
                {
                    var body = r.Body is UnaryExpression u && u.NodeType == ExpressionType.Convert ? u.Operand : r.Body;
                    var value = r.Compile()(clientObject);
                    if (body is MethodCallExpression && clientObject is IFilterable f && value is IEnumerable e && !ReferenceEquals(value, clientObject))
                    {
                        f.SetFiltered(e);
                    }
                    else if (value is ClientObject co)
                    {
                        co.Validate();
                    }
                }
            });
        }

        public void ExecuteQuery()
        {
            // The event gets a request that is never sent. The queued operations run in process,
            // where CSOM would send them to the server as one HTTP request.
            RaiseExecutingWebRequest();
            var ops = queue.ToArray();
            queue.Clear();
            lock (InMemorySharePoint.Sync)
            {
                foreach (var op in ops)
                {
                    op();
                }
            }
        }

        /// <summary>
        /// Runs the whole queue synchronously on the caller's thread before returning, where CSOM
        /// awaits a network round trip.
        /// </summary>
        public Task ExecuteQueryAsync()
        {
            try
            {
                ExecuteQuery();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public T CastTo<T>(ClientObject obj) where T : ClientObject
        {
            var t = (T)Activator.CreateInstance(typeof(T), true);
            t.Bind(this, obj.resolver, obj.data);
            return t;
        }

        public void Dispose() { }

        internal void Enqueue(Action op) => queue.Add(op);

        /// <summary>Lets the request handlers prepare a request to the context's URL, as before each round trip.</summary>
        internal WebRequestExecutor RaiseExecutingWebRequest()
        {
            var executor = new WebRequestExecutor(Url);
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(executor));
            return executor;
        }

        internal void CopyHandlers(ClientRuntimeContext other) => ExecutingWebRequest += other.ExecutingWebRequest;

        internal ClientResult<T> Result<T>(Func<T> compute)
        {
            var result = new ClientResult<T>();
            Enqueue(() => result.Value = compute());
            return result;
        }

        /// <summary>One proxy per model object and type in a context, so references compare equal.</summary>
        internal T Wrap<T>(object data) where T : ClientObject
        {
            if (data == null)
            {
                return null;
            }

            var key = Tuple.Create(data, typeof(T));
            if (!proxies.TryGetValue(key, out var proxy))
            {
                proxy = (T)Activator.CreateInstance(typeof(T), true);
                proxy.Bind(this, null, data);
                proxies[key] = proxy;
            }

            return (T)proxy;
        }

        /// <summary>A proxy whose object is looked up when first used; a missing object fails then (at ExecuteQuery when loaded).</summary>
        internal T Lazy<T>(Func<object> resolver) where T : ClientObject
        {
            var proxy = (T)Activator.CreateInstance(typeof(T), true);
            proxy.Bind(this, resolver, null);
            return proxy;
        }
    }

    public class ClientContext : ClientRuntimeContext
    {
        private Web web;
        private Site site;

        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
            if (!Uri.TryCreate(webFullUrl, UriKind.Absolute, out _))
            {
                throw new ArgumentException("Specified value is not supported for the webFullUrl parameter.", nameof(webFullUrl));
            }
        }

        public Web Web => web ?? (web = Lazy<Web>(() => InMemorySharePoint.FindWeb(Url, true)));

        public Site Site => site ?? (site = Lazy<Site>(() => InMemorySharePoint.FindWeb(Url, true)?.Site));
    }

    public class ClientObject
    {
        internal ClientRuntimeContext ctx;
        internal Func<object> resolver;
        internal object data;

        internal ClientObject() { }

        public ClientRuntimeContext Context => ctx;

        /// <summary>
        /// Computed live from the model, where CSOM gives null until the object has been loaded.
        /// </summary>
        public bool? ServerObjectIsNull => Resolve() == null;

        public virtual ClientObject TypedObject => this;

        internal virtual string MissingMessage => "The object does not exist. It may have been deleted by another user.";

        internal virtual bool MayBeNull => false;

        internal void Bind(ClientRuntimeContext context, Func<object> resolve, object value)
        {
            ctx = context;
            resolver = resolve;
            data = value;
        }

        internal object Resolve()
        {
            if (data == null && resolver != null)
            {
                data = resolver();
            }

            return data;
        }

        internal T D<T>() where T : class => Resolve() as T ?? throw new ServerException(MissingMessage);

        internal virtual void Validate()
        {
            if (Resolve() == null && !MayBeNull)
            {
                throw new ServerException(MissingMessage);
            }
        }

        /// <summary>
        /// The property name is ignored, so an existing object reports every property as available.
        /// CSOM tells whether that particular property was loaded.
        /// </summary>
        public virtual bool IsPropertyAvailable(string propertyName) => Resolve() != null;

        public bool IsObjectPropertyInstantiated(string propertyName) => Resolve() != null;

        /// <summary>
        /// Empty, since objects are live. In CSOM it makes the next load fetch the object again.
        /// </summary>
        public void RefreshLoad() { }
    }

    internal interface IFilterable
    {
        void SetFiltered(IEnumerable items);
    }

    /// <summary>A collection that reads its source live, or the snapshot a filtered load or query left.</summary>
    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>, IFilterable
    {
        internal Func<IEnumerable<T>> source;
        internal List<T> snapshot;
        internal bool frozen;

        internal ClientObjectCollection() { data = this; }

        /// <summary>Live view of the source; a frozen collection (query result) keeps what it read first or at its load.</summary>
        internal List<T> Items
        {
            get
            {
                var items = snapshot ?? (source == null ? new List<T>() : source().ToList());
                if (frozen)
                {
                    snapshot = items;
                }

                return items;
            }
        }

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void IFilterable.SetFiltered(IEnumerable items)
        {
            snapshot = items.OfType<T>().ToList();
        }

        internal override void Validate()
        {
            snapshot = null;
            var unused = Items;
        }

        internal static TC Create<TC>(ClientRuntimeContext context, Func<IEnumerable<T>> items) where TC : ClientObjectCollection<T>
        {
            var c = (TC)Activator.CreateInstance(typeof(TC), true);
            c.ctx = context;
            c.source = items;
            return c;
        }
    }

    public class ClientObjectList<T> : ClientObjectCollection<T> where T : ClientObject
    {
        internal ClientObjectList() { }
    }
}
