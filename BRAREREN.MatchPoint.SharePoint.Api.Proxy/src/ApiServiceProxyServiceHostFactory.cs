namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy
{
    using BRAREREN.MatchPoint.Common.Exceptions;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
    using Microsoft.SharePoint.Client.Services;
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    /// <summary>
    /// The attribute marks this factory for SharePoint's handling of the authentication scheme in
    /// endpoint addresses.
    /// </summary>
    [ServiceFactoryUsingAuthSchemeInEndpointAddress]
    public class ApiServiceProxyServiceHostFactory : MultipleBaseAddressWebServiceHostFactory
    {
        /// <summary>
        /// Creates a service host
        /// </summary>
        /// <param name="serviceType">The service type</param>
        /// <param name="baseAddresses">The base addresses</param>
        /// <returns>A service host</returns>
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            // Each host gets the raised size limits and the raw content mapping from
            // CustomServiceHost.
            return new CustomServiceHost(serviceType, baseAddresses);
        }
    }
}
