/*
 * Registers the farm-level proxy service that SharePoint uses to create client proxies for the Api
 * service application. The SupportedServiceApplication attribute ties it to one service
 * application type id and version. CreateProxy, GetProxyTypes and GetProxyTypeDescription all deal
 * with the single proxy type ApiServiceApplicationProxy.
 */
using BRAREREN.MatchPoint.Common.Context;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    [Guid("F498E160-CE6E-484D-A292-C27B320F8A75")]
    [SupportedServiceApplication("12EF7193-F45A-4D57-A348-933EB3F0107B", "1.0.0.0", typeof(ApiServiceApplicationProxy))]
    public class ApiServiceProxy : SPIisWebServiceProxy, IServiceProxyAdministration
    {
        public ApiServiceProxy() { }

        public ApiServiceProxy(SPFarm farm) : base(farm) { }

        public SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext)
        {
            // Any other requested type is refused with NotSupportedException, which matches the
            // one type GetProxyTypes reports.
            if (serviceApplicationProxyType != typeof(Client.ApiServiceApplicationProxy))
            {
                throw new NotSupportedException();
            }
            return new Client.ApiServiceApplicationProxy(name, this, serviceApplicationUri);
        }

        public SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType)
        {
            // The same name and description are returned whatever type is passed.
            return new SPPersistedTypeDescription("MatchPoint Config Service Proxy", "MatchPoint Config Service Proxy");
        }

        public Type[] GetProxyTypes()
        {
            return new Type[] { typeof(Client.ApiServiceApplicationProxy) };
        }
    }
}
