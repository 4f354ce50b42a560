using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client
{
    /// <summary>
    /// Proxy of a MatchPoint Api Service Application: each call opens a WCF channel to the
    /// application's endpoint as the calling user and runs one operation on it.
    /// </summary>
    [System.Runtime.InteropServices.Guid("7d3b9e2a-6c41-4f8d-b5a0-2e9c1f7d4a86")]
    public class ApiServiceApplicationProxy : SPIisWebServiceApplicationProxy
    {
        /// <summary>
        /// Same limit as the REST proxy's host, so that raw content passes both hops.
        /// </summary>
        private const int SizeLimit = 10485760;

        public ApiServiceApplicationProxy()
        {
        }

        public ApiServiceApplicationProxy(string name, SPIisWebServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy, serviceEndpointUri)
        {
        }

        public override string TypeName => "MatchPoint Api Service Application Proxy";

        /// <summary>
        /// Runs codeBlock on a new channel to the application's endpoint; the channel carries the
        /// calling user, or no user for anonymous callers. Service faults reach the caller as they
        /// are; an unreachable endpoint becomes a ServiceNotAvailableException.
        /// </summary>
        public string ExecuteOnChannel(string operationName, Func<IApiService, string> codeBlock)
        {
            using (new SPMonitoredScope("MatchPoint Api Service Application Proxy: " + operationName, TraceSeverity.High))
            {
                var address = new EndpointAddress(ServiceEndpointUri);
                var factory = new ChannelFactory<IApiService>(CreateBinding(ServiceEndpointUri), address);
                var channel = SPChannelFactoryOperations.CreateChannelActingAsLoggedOnUser(factory, address);
                var clientChannel = (IClientChannel)channel;
                try
                {
                    var result = codeBlock(channel);
                    clientChannel.Close();
                    return result;
                }
                catch (EndpointNotFoundException ex)
                {
                    Logger.Error(Logger.Category.Server, "Operation '{0}': endpoint '{1}' not found: {2}", operationName, ServiceEndpointUri, ex.Message);
                    throw new ServiceNotAvailableException("The service application '{0}' is not available at '{1}'.", Name, ServiceEndpointUri);
                }
                finally
                {
                    if (clientChannel.State != CommunicationState.Closed)
                        clientChannel.Abort();
                    factory.Abort();
                }
            }
        }

        /// <summary>
        /// The binding of the application's "http" endpoint, or of its "https" endpoint
        /// (transport security) for an https address.
        /// </summary>
        public static Binding CreateBinding(Uri endpointUri)
        {
            var binding = endpointUri.Scheme == Uri.UriSchemeHttps
                ? new BasicHttpBinding(BasicHttpSecurityMode.Transport)
                : new BasicHttpBinding();
            binding.MaxReceivedMessageSize = SizeLimit;
            binding.MaxBufferSize = SizeLimit;
            binding.ReaderQuotas.MaxStringContentLength = SizeLimit;
            return binding;
        }
    }
}
