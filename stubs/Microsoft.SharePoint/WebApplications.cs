// Stands in for SharePoint Server's object model (written for this project): the content web service, web
// applications (created by a host with new SPWebApplication(name, url).Update()), sites opened by URL, features with
// their receivers (a host activates one with farm.Features.Add(new SPFeatureDefinition(id, name, receiverType)) or
// webApplication.Features.Add(...)), the service context of a request, and elevated code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public sealed class SPIisSettings
    {
        [Persisted] public bool UseTrustedClaimsAuthenticationProvider;
    }

    public sealed class SPWebService : SPService
    {
        private SPWebService()
        {
        }

        internal SPWebService(SPFarm farm)
            : base(string.Empty, farm)
        {
        }

        public static SPWebService ContentService => SPFarm.Local.Services.GetValue<SPWebService>();

        public SPPersistedChildCollection<SPWebApplication> WebApplications => new SPPersistedChildCollection<SPWebApplication>(this);
    }

    public sealed class SPWebApplication : SPPersistedObject
    {
        [Persisted] private string url;
        [Persisted] private SPServiceApplicationProxyGroup proxyGroup;
        [Persisted] private Dictionary<SPUrlZone, SPIisSettings> iisSettings = new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, new SPIisSettings() } };
        [Persisted] internal List<SPFeatureDefinition> ActiveFeatures = new List<SPFeatureDefinition>();

        private SPWebApplication()
        {
        }

        /// <summary>A web application of the content service that answers under <paramref name="url"/>.</summary>
        public SPWebApplication(string name, Uri url)
            : base(name, SPWebService.ContentService)
        {
            this.url = url.GetLeftPart(UriPartial.Authority) + "/";
        }

        public SPPersistedChildCollection<SPJobDefinition> JobDefinitions => new SPPersistedChildCollection<SPJobDefinition>(this);

        public SPFeatureCollection Features => new SPFeatureCollection(this);

        public SPServiceApplicationProxyGroup ServiceApplicationProxyGroup
        {
            get => proxyGroup ?? SPServiceApplicationProxyGroup.Default;
            set => proxyGroup = value;
        }

        public SPIisSettings GetIisSettingsWithFallback(SPUrlZone zone)
        {
            return iisSettings.TryGetValue(zone, out var settings) ? settings : iisSettings[SPUrlZone.Default];
        }

        /// <summary>The web application whose URL has the same scheme, host and port as <paramref name="requestUri"/>.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            var authority = requestUri.GetLeftPart(UriPartial.Authority) + "/";
            return SPFarm.Local.All<SPWebApplication>().FirstOrDefault(w => string.Equals(w.url, authority, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Microsoft.SharePoint
{
    public sealed class SPSite : IDisposable
    {
        public SPSite(string requestUrl)
        {
            WebApplication = SPWebApplication.Lookup(new Uri(requestUrl))
                             ?? throw new FileNotFoundException("No web application of the farm answers at '" + requestUrl + "'.");
        }

        public SPWebApplication WebApplication { get; }

        /// <summary>
        /// Always Default in this stub; SharePoint reports the zone of the URL the site was opened
        /// with.
        /// </summary>
        public SPUrlZone Zone => SPUrlZone.Default;

        /// <summary>
        /// Nothing is released here, unlike SharePoint, whose SPSite frees its unmanaged resources
        /// on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // The delegate runs under the caller's own identity; SharePoint runs it under the
            // application pool account.
            secureCode();
        }
    }

    public sealed class SPSiteSubscriptionIdentifier
    {
        private SPSiteSubscriptionIdentifier()
        {
        }

        public static SPSiteSubscriptionIdentifier Default { get; } = new SPSiteSubscriptionIdentifier();
    }

    /// <summary>The service applications a request reaches: the proxy group of its web application.</summary>
    public sealed class SPServiceContext
    {
        private readonly SPServiceApplicationProxyGroup group;

        private SPServiceContext(SPServiceApplicationProxyGroup group)
        {
            this.group = group;
        }

        /// <summary>The context of the current WCF or ASP.NET request's web application; outside a request, or for
        /// a URL of no web application, the farm's default proxy group.</summary>
        public static SPServiceContext Current
        {
            get
            {
                var message = OperationContext.Current?.IncomingMessageHeaders;
                var url = message?.To ?? (HttpContext.Current?.Request.Url);
                var webApplication = url == null ? null : SPWebApplication.Lookup(url);
                return new SPServiceContext(webApplication?.ServiceApplicationProxyGroup ?? SPServiceApplicationProxyGroup.Default);
            }
        }

        /// <summary>
        /// The site subscription is ignored here, so every subscription gets the group's proxies
        /// alike; SharePoint uses it to reach the subscription's own partition of a service
        /// application.
        /// </summary>
        public static SPServiceContext GetContext(SPServiceApplicationProxyGroup serviceApplicationProxyGroup, SPSiteSubscriptionIdentifier siteSubscriptionId)
        {
            return new SPServiceContext(serviceApplicationProxyGroup);
        }

        public SPServiceApplicationProxy GetDefaultProxy(Type serviceApplicationProxyType)
        {
            return group.Proxies.FirstOrDefault(serviceApplicationProxyType.IsInstanceOfType);
        }
    }

    public sealed class SPFeatureDefinition
    {
        [Persisted] private Guid id;
        [Persisted] private string displayName;
        [Persisted] private string receiverType;

        private SPFeatureDefinition()
        {
        }

        public SPFeatureDefinition(Guid id, string displayName, Type receiverType)
        {
            this.id = id;
            this.displayName = displayName;
            this.receiverType = receiverType?.AssemblyQualifiedName;
        }

        public Guid Id => id;

        public string DisplayName => displayName;

        internal SPFeatureReceiver CreateReceiver()
        {
            return receiverType == null ? null : (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(receiverType, true));
        }
    }

    public sealed class SPFeature
    {
        internal SPFeature(SPPersistedObject parent, SPFeatureDefinition definition)
        {
            Parent = parent;
            Definition = definition;
        }

        public object Parent { get; }

        public SPFeatureDefinition Definition { get; }

        public Guid DefinitionId => Definition.Id;
    }

    /// <summary>The features activated on a farm or web application; Add runs FeatureActivated, Remove runs
    /// FeatureDeactivating.</summary>
    public sealed class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly SPPersistedObject parent;

        internal SPFeatureCollection(SPPersistedObject parent)
        {
            this.parent = parent;
        }

        private List<SPFeatureDefinition> Active => parent is SPFarm farm ? farm.ActiveFeatures : ((SPWebApplication)parent).ActiveFeatures;

        public SPFeature this[Guid featureId] => this.FirstOrDefault(f => f.DefinitionId == featureId);

        public SPFeature Add(SPFeatureDefinition definition)
        {
            if (this[definition.Id] != null)
                throw new InvalidOperationException("Feature '" + definition.DisplayName + "' is already activated at " + parent + ".");
            var feature = new SPFeature(parent, definition);
            definition.CreateReceiver()?.FeatureActivated(new SPFeatureReceiverProperties(feature));
            Active.Add(definition);
            parent.Update();
            return feature;
        }

        public void Remove(Guid featureId)
        {
            var feature = this[featureId] ?? throw new ArgumentException("Feature '" + featureId + "' is not activated at " + parent + ".");
            feature.Definition.CreateReceiver()?.FeatureDeactivating(new SPFeatureReceiverProperties(feature));
            Active.RemoveAll(d => d.Id == featureId);
            parent.Update();
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            return Active.Select(d => new SPFeature(parent, d)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeature feature)
        {
            Feature = feature;
        }

        public SPFeature Feature { get; }

        public SPFeatureDefinition Definition => Feature.Definition;
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }
    }
}
