// The host's authentication of REST callers, as the web application's IIS does it for _vti_bin: HTTP Basic checked
// against the configured users. A known user runs the operation as a Windows claims principal (0#.w|domain\name), which
// the proxy's channel carries on to the service application; a caller without credentials runs anonymously (the
// service application decides: the webhook callbacks allow it, the rest refuse); wrong credentials get 401.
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
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint.Administration.Claims;

namespace FarmHost
{
    internal sealed class BasicAuthentication : IServiceBehavior
    {
        private readonly IDictionary<string, string> users;

        public BasicAuthentication(IDictionary<string, string> users)
        {
            this.users = users;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var endpoint in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>().SelectMany(d => d.Endpoints))
            foreach (var operation in endpoint.DispatchRuntime.Operations)
                operation.Invoker = new Invoker(operation.Invoker, this);
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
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

        private sealed class Invoker : IOperationInvoker
        {
            private readonly IOperationInvoker inner;
            private readonly BasicAuthentication authentication;

            public Invoker(IOperationInvoker inner, BasicAuthentication authentication)
            {
                this.inner = inner;
                this.authentication = authentication;
            }

            public bool IsSynchronous => inner.IsSynchronous;

            public object[] AllocateInputs() => inner.AllocateInputs();

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                var caller = authentication.Caller();
                if (caller == null)
                {
                    var response = WebOperationContext.Current.OutgoingResponse;
                    response.StatusCode = HttpStatusCode.Unauthorized;
                    response.Headers[HttpResponseHeader.WwwAuthenticate] = "Basic realm=\"FarmHost\"";
                    outputs = new object[0];
                    return new MemoryStream(Encoding.UTF8.GetBytes("401 UNAUTHORIZED"));
                }

                var previous = Thread.CurrentPrincipal;
                Thread.CurrentPrincipal = caller;
                try
                {
                    return inner.Invoke(instance, inputs, out outputs);
                }
                finally
                {
                    Thread.CurrentPrincipal = previous;
                }
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) => inner.InvokeBegin(instance, inputs, callback, state);

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => inner.InvokeEnd(instance, out outputs, result);
        }
    }
}
