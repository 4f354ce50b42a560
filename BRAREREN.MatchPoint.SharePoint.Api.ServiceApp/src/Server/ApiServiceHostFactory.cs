/*
 * Creates the WCF service host that serves ApiServiceApplication at the supplied base addresses,
 * configured by SharePoint for claims authentication. The constructor string is ignored.
 */
using Microsoft.SharePoint;
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    public class ApiServiceHostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            ServiceHost host = new ServiceHost(typeof(ApiServiceApplication), baseAddresses);
            SPServiceHostOperations.Configure(host, SPServiceAuthenticationMode.Claims);
            return host;
        }
    }
}
