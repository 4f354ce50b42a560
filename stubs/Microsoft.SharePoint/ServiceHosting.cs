// Stands in for SharePoint Server's service application runtime (written for this project). (The REST host bases of
// Microsoft.SharePoint.Client.Services are in the CSOM stand-in.)
// Client side: SPChannelFactoryOperations.CreateChannelActingAsLoggedOnUser opens a channel that carries the calling
// user as a SOAP header "SPCaller": the claims of Thread.CurrentPrincipal (else of WCF's or ASP.NET's current user),
// with SharePoint's userid, logon name and isauthenticated claims added where missing; an anonymous caller sends none.
// Server side: SPServiceHostOperations.Configure(host, mode) makes the host serve the service application stored in
// the farm (the one whose id appears in a base address, else the only one of the service type), runs each operation
// with the caller's ClaimsPrincipal as Thread.CurrentPrincipal (anonymous callers get an unauthenticated one), and,
// when the host declares no endpoint, adds a BasicHttpBinding endpoint per application endpoint whose scheme matches
// a base address. The host trusts the header, so it listens on loopback only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Web;
using Microsoft.IdentityModel.Claims;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Newtonsoft.Json;

namespace Microsoft.SharePoint
{
    public enum SPServiceAuthenticationMode
    {
        Claims
    }

    public static class SPServiceHostOperations
    {
        /// <summary>
        /// The authenticationMode argument is never read in this stub, so every host is set up the
        /// same way, unlike SharePoint, which configures the host's authentication from it.
        /// </summary>
        public static void Configure(ServiceHostBase serviceHost, SPServiceAuthenticationMode authenticationMode)
        {
            var serviceType = serviceHost.Description.ServiceType;
            var candidates = SPFarm.Local.All<SPIisWebServiceApplication>().Where(serviceType.IsInstanceOfType).ToList();
            var application = candidates.FirstOrDefault(a => serviceHost.BaseAddresses.Any(b => b.AbsolutePath.Contains(a.Id.ToString("N"))))
                              ?? (candidates.Count == 1 ? candidates[0] : null)
                              ?? throw new InvalidOperationException("No service application of type " + serviceType.Name + " in the farm matches " + string.Join(", ", serviceHost.BaseAddresses) + ".");
            serviceHost.Description.Behaviors.Add(new FarmServiceBehavior(application.Id));
            serviceHost.Opening += (sender, e) => AddDefaultEndpoints(serviceHost, application);
        }

        private static void AddDefaultEndpoints(ServiceHostBase serviceHost, SPIisWebServiceApplication application)
        {
            if (serviceHost.Description.Endpoints.Count > 0)
                return;
            var contracts = serviceHost.Description.ServiceType.GetInterfaces().Where(i => i.IsDefined(typeof(ServiceContractAttribute), false));
            foreach (var endpoint in application.Endpoints)
            {
                var https = endpoint.Key == SPIisWebServiceBindingType.Https;
                if (!serviceHost.BaseAddresses.Any(b => b.Scheme == (https ? Uri.UriSchemeHttps : Uri.UriSchemeHttp)))
                    continue;
                var binding = https ? new BasicHttpBinding(BasicHttpSecurityMode.Transport) : new BasicHttpBinding();
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                foreach (var contract in contracts)
                    serviceHost.AddServiceEndpoint(ContractDescription.GetContract(contract).ConfigurationName, binding, endpoint.Value);
            }
        }
    }

    public static class SPChannelFactoryOperations
    {
        public static TChannel CreateChannelActingAsLoggedOnUser<TChannel>(ChannelFactory<TChannel> channelFactory, EndpointAddress address)
        {
            var caller = CallerHeader.FromLoggedOnUser();
            if (caller != null && channelFactory.State == CommunicationState.Created)
                channelFactory.Endpoint.Behaviors.Add(new CallerEndpointBehavior(caller));
            return channelFactory.CreateChannel(address);
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The calling user as it travels from an application proxy to its service application.</summary>
    internal sealed class CallerHeader
    {
        internal const string Name = "SPCaller";
        internal const string Namespace = "urn:stand-in:sharepoint:caller";

        public string AuthenticationType;
        public List<string[]> Claims = new List<string[]>();

        internal static CallerHeader FromLoggedOnUser()
        {
            var identity = new[]
            {
                Thread.CurrentPrincipal?.Identity,
                ServiceSecurityContext.Current?.PrimaryIdentity,
                HttpContext.Current?.User?.Identity
            }.FirstOrDefault(i => i != null && i.IsAuthenticated);
            if (identity == null)
                return null;

            var header = new CallerHeader { AuthenticationType = identity.AuthenticationType ?? "Federation" };
            if (identity is IClaimsIdentity claimsIdentity)
                header.Claims.AddRange(claimsIdentity.Claims.Select(c => new[] { c.ClaimType, c.Value, c.ValueType, c.Issuer, c.OriginalIssuer }));
            else if (identity is System.Security.Claims.ClaimsIdentity netIdentity)
                header.Claims.AddRange(netIdentity.Claims.Select(c => new[] { c.Type, c.Value, c.ValueType, c.Issuer, c.OriginalIssuer }));

            if (!header.Claims.Any(c => c[0] == SPClaimTypes.UserIdentifier))
            {
                var name = identity.Name;
                var isUserId = name.Length > 4 && name[0] == '0' && name[2] == '.' && name.Contains("|");
                var encoded = SPClaimProviderManager.EncodeLogin(isUserId ? "i:" + name : name);
                var login = encoded.Substring(encoded.LastIndexOf('|') + 1);
                Add(header, SPClaimTypes.UserIdentifier, encoded.Substring(2), SPClaimProviderManager.SecurityTokenService);
                Add(header, SPClaimTypes.UserLogonName, login, SPClaimProviderManager.Windows);
                if (!header.Claims.Any(c => c[0] == SPClaimTypes.IsAuthenticated))
                    Add(header, SPClaimTypes.IsAuthenticated, "true", SPClaimProviderManager.SecurityTokenService);
            }

            return header;
        }

        /// <summary>The principal of the current operation's caller, from its header.</summary>
        internal static IPrincipal ToPrincipal(MessageHeaders headers)
        {
            var index = headers?.FindHeader(Name, Namespace) ?? -1;
            var header = index < 0 ? null : JsonConvert.DeserializeObject<CallerHeader>(headers.GetHeader<string>(index));
            var claims = header?.Claims.Select(c => new Claim(c[0], c[1], c[2], c[3], c[4])) ?? Enumerable.Empty<Claim>();
            return new ClaimsPrincipal(new ClaimsIdentity(claims, header?.AuthenticationType, SPClaimTypes.UserIdentifier));
        }

        private static void Add(CallerHeader header, string type, string value, string issuer)
        {
            header.Claims.Add(new[] { type, value, ClaimValueTypes.String, issuer, issuer });
        }
    }

    internal sealed class CallerEndpointBehavior : IEndpointBehavior, IClientMessageInspector
    {
        private readonly string header;

        public CallerEndpointBehavior(CallerHeader caller)
        {
            header = JsonConvert.SerializeObject(caller);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            request.Headers.Add(MessageHeader.CreateHeader(CallerHeader.Name, CallerHeader.Namespace, header));
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }
    }

    /// <summary>Serves the stored service application and runs its operations as the caller.</summary>
    internal sealed class FarmServiceBehavior : IServiceBehavior, IInstanceProvider
    {
        private readonly Guid applicationId;

        public FarmServiceBehavior(Guid applicationId)
        {
            this.applicationId = applicationId;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var dispatcher in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>())
            foreach (var endpoint in dispatcher.Endpoints)
            {
                endpoint.DispatchRuntime.InstanceProvider = this;
                foreach (var operation in endpoint.DispatchRuntime.Operations)
                    operation.Invoker = new CallerInvoker(operation.Invoker, this);
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return SPFarm.Local.Find(applicationId)
                   ?? throw new EndpointNotFoundException("The service application " + applicationId + " no longer exists in the farm.");
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            return GetInstance(instanceContext);
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
        }
    }

    /// <summary>Runs each operation on the application as the farm holds it now (Mono keeps the first instance of a
    /// session-less service for later calls), as the caller.</summary>
    internal sealed class CallerInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker inner;
        private readonly IInstanceProvider farm;

        public CallerInvoker(IOperationInvoker inner, IInstanceProvider farm)
        {
            this.inner = inner;
            this.farm = farm;
        }

        public bool IsSynchronous => inner.IsSynchronous;

        public object[] AllocateInputs()
        {
            return inner.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            var previous = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = CallerHeader.ToPrincipal(OperationContext.Current?.IncomingMessageHeaders);
            try
            {
                return inner.Invoke(farm.GetInstance(OperationContext.Current?.InstanceContext), inputs, out outputs);
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            return inner.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return inner.InvokeEnd(instance, out outputs, result);
        }
    }
}
