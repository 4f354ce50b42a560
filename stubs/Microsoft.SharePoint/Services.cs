// Stands in for SharePoint Server's object model (written for this project): services, service instances, service
// applications with their endpoints and application pools, service proxies, application proxies and proxy groups.
// A service application's endpoint address is "<base>/<application id>/<VirtualPath>[/<relative address>]", where
// <base> is the setting "ServiceApplicationBaseUrl" (default http://127.0.0.1:32843/) for http endpoints and
// "ServiceApplicationSecureBaseUrl" (default https://127.0.0.1:32844/) for https endpoints; Uri is the address of the
// default endpoint, and a host serves it through SPServiceHostOperations.Configure (ServiceHosting.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Microsoft.SharePoint.Administration.AccessControl;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// This stub defines only three severity levels with SharePoint's numeric values; SharePoint's
    /// TraceSeverity also has None, Unexpected, Monitorable and VerboseEx.
    /// </summary>
    public enum TraceSeverity
    {
        High = 20,
        Medium = 50,
        Verbose = 100
    }

    public sealed class SPPersistedTypeDescription
    {
        /// <summary>
        /// Both arguments are dropped in this stub, and the object exposes neither value, unlike
        /// SharePoint, whose SPPersistedTypeDescription keeps them as its Name and Description.
        /// </summary>
        public SPPersistedTypeDescription(string name, string description)
        {
        }
    }

    public sealed class SPAdministrationLink
    {
        public SPAdministrationLink(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public interface IServiceAdministration
    {
        SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext);

        SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext);

        SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType);

        Type[] GetApplicationTypes();
    }

    public interface IServiceProxyAdministration
    {
        SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext);

        SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType);

        Type[] GetProxyTypes();
    }

    public sealed class SPServiceProvisioningContext
    {
        public SPServiceProvisioningContext(SPIisWebServiceApplicationPool applicationPool)
        {
            IisWebServiceApplicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool IisWebServiceApplicationPool { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SupportedServiceApplicationAttribute : Attribute
    {
        /// <summary>
        /// All three arguments are discarded in this stub, so nothing can read the class id,
        /// version or proxy type back from the attribute, unlike SharePoint, which exposes them as
        /// properties.
        /// </summary>
        public SupportedServiceApplicationAttribute(string applicationClassId, string applicationVersion, Type serviceProxyType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IisWebServiceApplicationBackupBehaviorAttribute : Attribute
    {
    }

    public class SPService : SPPersistedObject
    {
        protected SPService()
        {
        }

        protected SPService(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        public virtual bool AutoProvision { get; set; }

        public SPPersistedChildCollection<SPServiceApplication> Applications => new SPPersistedChildCollection<SPServiceApplication>(this);

        public SPPersistedChildCollection<SPJobDefinition> JobDefinitions => new SPPersistedChildCollection<SPJobDefinition>(this);

        public virtual SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            return null;
        }
    }

    public class SPIisWebService : SPService
    {
        protected SPIisWebService()
        {
        }

        protected SPIisWebService(SPFarm farm)
            : base(string.Empty, farm)
        {
        }
    }

    public class SPServiceInstance : SPPersistedObject
    {
        [Persisted] private SPService service;

        protected SPServiceInstance()
        {
        }

        protected SPServiceInstance(string name, SPServer server, SPService service)
            : base(name, server)
        {
            this.service = service;
            Status = SPObjectStatus.Disabled;
        }

        public SPServer Server => (SPServer)Parent;

        public SPService Service => service;

        public virtual bool ShouldProvision(SPServerRole serverRole)
        {
            return true;
        }

        public virtual bool IsReadyForRoleConversion(SPServerRole newRole, out IEnumerable<string> errorMessages)
        {
            errorMessages = new string[0];
            return true;
        }
    }

    public class SPIisWebServiceInstance : SPServiceInstance
    {
        protected SPIisWebServiceInstance()
        {
        }

        protected SPIisWebServiceInstance(SPServer server, SPIisWebService service)
            : base(string.Empty, server, service)
        {
        }
    }

    public class SPServiceProxy : SPPersistedObject
    {
        protected SPServiceProxy()
        {
        }

        protected SPServiceProxy(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        public SPPersistedChildCollection<SPServiceApplicationProxy> ApplicationProxies => new SPPersistedChildCollection<SPServiceApplicationProxy>(this);
    }

    public class SPIisWebServiceProxy : SPServiceProxy
    {
        protected SPIisWebServiceProxy()
        {
        }

        protected SPIisWebServiceProxy(SPFarm farm)
            : base(string.Empty, farm)
        {
        }
    }

    public sealed class SPIisWebServiceApplicationPool : SPPersistedObject
    {
        private SPIisWebServiceApplicationPool()
        {
        }

        public SPIisWebServiceApplicationPool(string name)
            : base(name, SPFarm.Local)
        {
        }
    }

    public enum SPIisWebServiceBindingType
    {
        Http,
        Https
    }

    internal sealed class SPIisWebServiceEndpoint
    {
        [Persisted] internal string Name;
        [Persisted] internal SPIisWebServiceBindingType BindingType;
        [Persisted] internal string RelativeAddress;
    }

    public class SPServiceApplication : SPPersistedObject
    {
        protected SPServiceApplication()
        {
        }

        protected SPServiceApplication(string name, SPService service)
            : base(name, service)
        {
            Status = SPObjectStatus.Disabled;
        }

        public SPService Service => (SPService)Parent;

        public virtual Version ApplicationVersion => new Version(1, 0);

        public virtual Guid ApplicationClassId => GetType().GUID;

        public virtual SPAdministrationLink PropertiesLink => null;

        public virtual void Unprovision(bool deleteData)
        {
            Unprovision();
        }
    }

    public class SPIisWebServiceApplication : SPServiceApplication
    {
        [Persisted] private SPIisWebServiceApplicationPool applicationPool;
        [Persisted] private List<SPIisWebServiceEndpoint> endpoints = new List<SPIisWebServiceEndpoint>();

        protected SPIisWebServiceApplication()
        {
        }

        protected SPIisWebServiceApplication(string name, SPIisWebService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service)
        {
            this.applicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool ApplicationPool
        {
            get => applicationPool;
            set => applicationPool = value;
        }

        /// <summary>The address of the default endpoint.</summary>
        public Uri Uri => EndpointUri(endpoints.FirstOrDefault(e => e.Name == DefaultEndpointName)
                                      ?? new SPIisWebServiceEndpoint { Name = DefaultEndpointName });

        internal IEnumerable<KeyValuePair<SPIisWebServiceBindingType, string>> Endpoints =>
            endpoints.Select(e => new KeyValuePair<SPIisWebServiceBindingType, string>(e.BindingType, e.RelativeAddress ?? string.Empty));

        protected virtual string DefaultEndpointName => "http";

        protected virtual string VirtualPath => string.Empty;

        protected virtual string InstallPath => null;

        protected virtual SPNamedIisWebServiceApplicationRights[] AccessRights => new SPNamedIisWebServiceApplicationRights[0];

        public void AddServiceEndpoint(string name, SPIisWebServiceBindingType bindingType, string relativeAddress = null)
        {
            endpoints.RemoveAll(e => e.Name == name);
            endpoints.Add(new SPIisWebServiceEndpoint { Name = name, BindingType = bindingType, RelativeAddress = relativeAddress });
            if (IsStored)
                Update();
        }

        /// <summary>Grants access to authenticated callers; anonymous callers are refused.</summary>
        public void DemandAccess(SPIisWebServiceApplicationRights accessRights)
        {
            // The accessRights argument is ignored in this stub: any authenticated principal
            // passes, whatever the application's permissions. SharePoint, by contrast, checks the
            // caller against the rights granted on the service application.
            if (Thread.CurrentPrincipal?.Identity?.IsAuthenticated != true)
                throw new SecurityException("Access denied: the caller is not authenticated for '" + Name + "'.");
        }

        protected virtual void OnProcessIdentityChanged(SecurityIdentifier processSecurityIdentifier)
        {
        }

        private Uri EndpointUri(SPIisWebServiceEndpoint endpoint)
        {
            var https = endpoint.BindingType == SPIisWebServiceBindingType.Https;
            var baseUrl = https
                ? Settings.Get("ServiceApplicationSecureBaseUrl") ?? "https://127.0.0.1:32844/"
                : Settings.Get("ServiceApplicationBaseUrl") ?? "http://127.0.0.1:32843/";
            var address = baseUrl.TrimEnd('/') + "/" + Id.ToString("N") + "/" + VirtualPath;
            if (!string.IsNullOrEmpty(endpoint.RelativeAddress))
                address += "/" + endpoint.RelativeAddress;
            return new Uri(address);
        }
    }

    public class SPServiceApplicationProxy : SPPersistedObject
    {
        protected SPServiceApplicationProxy()
        {
        }

        protected SPServiceApplicationProxy(string name, SPServiceProxy serviceProxy)
            : base(name, serviceProxy)
        {
            Status = SPObjectStatus.Disabled;
        }
    }

    public class SPIisWebServiceApplicationProxy : SPServiceApplicationProxy
    {
        [Persisted] private string serviceEndpointUri;

        protected SPIisWebServiceApplicationProxy()
        {
        }

        protected SPIisWebServiceApplicationProxy(string name, SPIisWebServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy)
        {
            this.serviceEndpointUri = serviceEndpointUri?.ToString();
        }

        public Uri ServiceEndpointUri => serviceEndpointUri == null ? null : new Uri(serviceEndpointUri);
    }

    /// <summary>A named set of application proxies; web applications use the default group unless given another.</summary>
    public sealed class SPServiceApplicationProxyGroup : SPPersistedObject
    {
        [Persisted] private List<Guid> proxyIds = new List<Guid>();

        private SPServiceApplicationProxyGroup()
        {
        }

        internal SPServiceApplicationProxyGroup(SPFarm farm)
            : base(string.Empty, farm)
        {
        }

        public static SPServiceApplicationProxyGroup Default =>
            SPFarm.Local.All<SPServiceApplicationProxyGroup>().First(g => g.Name.Length == 0);

        public IEnumerable<SPServiceApplicationProxy> Proxies =>
            proxyIds.Select(id => SPFarm.Local.Find(id)).OfType<SPServiceApplicationProxy>().ToList();

        public void Add(SPServiceApplicationProxy proxy)
        {
            if (!proxyIds.Contains(proxy.Id))
                proxyIds.Add(proxy.Id);
        }
    }
}

namespace Microsoft.SharePoint.Administration.AccessControl
{
    [Flags]
    public enum SPIisWebServiceApplicationRights : ulong
    {
    }

    public sealed class SPNamedIisWebServiceApplicationRights
    {
        public SPNamedIisWebServiceApplicationRights(string name, SPIisWebServiceApplicationRights rights)
        {
        }
    }
}
