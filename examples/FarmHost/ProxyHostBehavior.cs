// What the web application's IIS and ASP.NET do for the REST proxy under _vti_bin, done by the host on Mono's WCF:
// - listening on loopback only (127.0.0.1).
// - authentication: HTTP Basic checked against the configured users. A known user runs the operation as a Windows
//   claims principal (0#.w|domain\name), which the proxy's channel carries on to the service application; a caller
//   without credentials runs anonymously (the service application decides: the webhook callbacks allow it, the rest
//   refuse); wrong credentials get 401.
// - the request as .NET's WCF hands it over: templates match with the default values of their trailing path variables
//   ({token=null}), a variable the request leaves out is null (Mono reads it from the body), the raw body is readable
//   with RequestMessage.GetBody<Stream>() (Mono's raw message has no such body), and a request whose values do not
//   convert answers 400 (Mono fails writing that fault and ends the process).
// - PATCH and DELETE, which reach the hosts as POST from RestFront: the operation of the method it names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint.Administration.Claims;

namespace FarmHost
{
    internal sealed class ProxyHostBehavior : IServiceBehavior, IEndpointBehavior
    {
        private const string BadRequest = "FarmHost.BadRequest";
        private readonly IDictionary<string, string> users;

        public ProxyHostBehavior(IDictionary<string, string> users)
        {
            this.users = users;
        }

        /// <summary>Listens on the base address's host (127.0.0.1) only, not on every interface; this also lets the
        /// hosts share the port with the in-memory SharePoint's listener.</summary>
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
            foreach (var binding in endpoints.Select(e => e.Binding).OfType<WebHttpBinding>())
                binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
        }

        /// <summary>Applied to each endpoint after its WebHttpBehavior has set the operations' formatters.</summary>
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var endpoint in serviceDescription.Endpoints)
                endpoint.Behaviors.Add(this);
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.OperationSelector = new Selector(endpointDispatcher.DispatchRuntime.OperationSelector, endpoint);
            foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                operation.Formatter = new Formatter(operation.Formatter, endpoint, endpoint.Contract.Operations.Find(operation.Name));
                operation.Invoker = new Invoker(operation.Invoker, this);
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>The caller of the current request: a user's principal, an anonymous one, or null for wrong credentials.</summary>
        private IPrincipal Caller()
        {
            var header = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
            if (string.IsNullOrEmpty(header))
                return new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]);
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
            var account = users.Keys.FirstOrDefault(u => string.Equals(u, credentials[0], StringComparison.OrdinalIgnoreCase)
                                                         || u.EndsWith("\\" + credentials[0], StringComparison.OrdinalIgnoreCase));
            if (account == null || credentials.Length < 2 || users[account] != credentials[1])
                return null;
            return new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, "0#.w|" + account.ToLowerInvariant()),
                new Claim(SPClaimTypes.IsAuthenticated, "true")
            }, "Windows"));
        }

        private static Stream Answer(HttpStatusCode status, string text)
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = status;
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>A UriTemplate matched as .NET's WCF matches it, with the default values ({name=null}) of trailing
        /// path variables, which Mono's UriTemplate lacks.</summary>
        private sealed class Template
        {
            private readonly string[] path;
            private readonly string[][] query;

            public Template(OperationDescription operation)
            {
                var template = (operation.Behaviors.Find<WebInvokeAttribute>()?.UriTemplate ?? operation.Behaviors.Find<WebGetAttribute>()?.UriTemplate ?? "").Split(new[] { '?' }, 2);
                Method = operation.Behaviors.Find<WebInvokeAttribute>()?.Method ?? "GET";
                path = template[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                query = template.Skip(1).SelectMany(q => q.Split('&')).Select(q => q.Split('=')).Where(q => q.Length == 2)
                    .Select(q => new[] { q[0], q[1].Trim('{', '}') }).ToArray();
            }

            public string Method { get; }

            /// <summary>The variables' values, or null when the request does not match.</summary>
            public Dictionary<string, string> Match(Uri baseAddress, Uri request)
            {
                var basePath = baseAddress.AbsolutePath.TrimEnd('/');
                if (!request.AbsolutePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    return null;
                var segments = request.AbsolutePath.Substring(basePath.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToArray();
                if (segments.Length > path.Length)
                    return null;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < path.Length; i++)
                {
                    var variable = path[i].StartsWith("{") ? path[i].Trim('{', '}').Split(new[] { '=' }, 2) : null;
                    if (variable != null && i < segments.Length)
                        values[variable[0]] = segments[i];
                    else if (variable != null && variable.Length == 2)
                        values[variable[0]] = variable[1] == "null" ? null : variable[1];
                    else if (variable != null || i >= segments.Length || !string.Equals(path[i], segments[i], StringComparison.OrdinalIgnoreCase))
                        return null;
                }

                var given = HttpUtility.ParseQueryString(request.Query);
                foreach (var q in query)
                    values[q[1]] = given[q[0]];
                return values;
            }
        }

        /// <summary>Selects the operation whose template matches with its default values where Mono's selector finds none,
        /// and the operation of the method that RestFront names for a PATCH or DELETE.</summary>
        private sealed class Selector : IDispatchOperationSelector
        {
            private readonly IDispatchOperationSelector inner;
            private readonly ServiceEndpoint endpoint;
            private readonly Dictionary<string, Template> templates;

            public Selector(IDispatchOperationSelector inner, ServiceEndpoint endpoint)
            {
                this.inner = inner;
                this.endpoint = endpoint;
                templates = endpoint.Contract.Operations.ToDictionary(o => o.Name, o => new Template(o));
            }

            public string SelectOperation(ref Message message)
            {
                var request = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                var tunneled = request?.Headers[RestFront.MethodHeader];
                var selected = tunneled == null ? inner.SelectOperation(ref message) : null;
                if (templates.ContainsKey(selected ?? ""))
                    return selected;
                var method = tunneled ?? request?.Method;
                var to = message.Headers.To;
                return templates.FirstOrDefault(t => t.Value.Method == method && t.Value.Match(endpoint.Address.Uri, to) != null).Key ?? selected;
            }
        }

        /// <summary>Binds the parameters from the request's URI as .NET's WCF does: a variable the request leaves out is
        /// null (Mono reads it from the body); a value that does not convert makes the request a bad one.</summary>
        private sealed class Formatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter inner;
            private readonly ServiceEndpoint endpoint;
            private readonly Template template;
            private readonly MessagePartDescriptionCollection parts;

            public Formatter(IDispatchMessageFormatter inner, ServiceEndpoint endpoint, OperationDescription operation)
            {
                this.inner = inner;
                this.endpoint = endpoint;
                template = new Template(operation);
                parts = operation.Messages[0].Body.Parts;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                var context = OperationContext.Current;
                context.Extensions.Add(new WebOperationContext(context));
                try
                {
                    var values = template.Match(endpoint.Address.Uri, message.Headers.To) ?? new Dictionary<string, string>();
                    var converter = new QueryStringConverter();
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        var type = parts[i].Type;
                        parameters[i] = values.TryGetValue(parts[i].Name, out var value) && value != null ? converter.ConvertStringToValue(value, type)
                            : type.IsValueType ? Activator.CreateInstance(type) : null;
                    }
                }
                catch (Exception ex)
                {
                    context.IncomingMessageProperties[BadRequest] = ex.Message;
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return inner.SerializeReply(messageVersion, parameters, result);
            }
        }

        private sealed class Invoker : IOperationInvoker
        {
            private readonly IOperationInvoker inner;
            private readonly ProxyHostBehavior behavior;

            public Invoker(IOperationInvoker inner, ProxyHostBehavior behavior)
            {
                this.inner = inner;
                this.behavior = behavior;
            }

            public bool IsSynchronous => inner.IsSynchronous;

            public object[] AllocateInputs() => inner.AllocateInputs();

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                outputs = new object[0];
                var context = OperationContext.Current;
                if (context.IncomingMessageProperties.TryGetValue(BadRequest, out var error))
                    return Answer(HttpStatusCode.BadRequest, (string)error);
                var caller = behavior.Caller();
                if (caller == null)
                {
                    WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.WwwAuthenticate] = "Basic realm=\"FarmHost\"";
                    return Answer(HttpStatusCode.Unauthorized, "401 UNAUTHORIZED");
                }

                var request = context.RequestContext;
                var body = request.RequestMessage.GetType().GetProperty("Stream")?.GetValue(request.RequestMessage) as Stream;
                var previous = Thread.CurrentPrincipal;
                Thread.CurrentPrincipal = caller;
                if (body != null)
                    context.RequestContext = new BodyRequestContext(request, new BodyMessage(request.RequestMessage, body));
                try
                {
                    return inner.Invoke(instance, inputs, out outputs);
                }
                finally
                {
                    context.RequestContext = request;
                    Thread.CurrentPrincipal = previous;
                }
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => inner.InvokeBegin(instance, inputs, callback, state);

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => inner.InvokeEnd(instance, out outputs, result);
        }

        /// <summary>The request with its raw body, readable as GetBody&lt;Stream&gt;().</summary>
        private sealed class BodyMessage : Message
        {
            private readonly Message inner;
            private readonly Stream body;

            public BodyMessage(Message inner, Stream body)
            {
                this.inner = inner;
                this.body = body;
            }

            public override MessageHeaders Headers => inner.Headers;

            public override MessageProperties Properties => inner.Properties;

            public override MessageVersion Version => inner.Version;

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteElementString("Binary", string.Empty);
            }

            protected override T OnGetBody<T>(XmlDictionaryReader reader)
            {
                return typeof(T) == typeof(Stream) ? (T)(object)body : base.OnGetBody<T>(reader);
            }
        }

        private sealed class BodyRequestContext : RequestContext
        {
            private readonly RequestContext inner;

            public BodyRequestContext(RequestContext inner, Message message)
            {
                this.inner = inner;
                RequestMessage = message;
            }

            public override Message RequestMessage { get; }

            public override void Abort() => inner.Abort();

            public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state) => inner.BeginReply(message, callback, state);

            public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state) => inner.BeginReply(message, timeout, callback, state);

            public override void Close() => inner.Close();

            public override void Close(TimeSpan timeout) => inner.Close(timeout);

            public override void EndReply(IAsyncResult result) => inner.EndReply(result);

            public override void Reply(Message message) => inner.Reply(message);

            public override void Reply(Message message, TimeSpan timeout) => inner.Reply(message, timeout);
        }
    }
}
