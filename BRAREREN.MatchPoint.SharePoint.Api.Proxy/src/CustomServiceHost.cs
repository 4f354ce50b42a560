/*
 * Raises each endpoint's size limits and forces raw message format just before the host opens.
 * ApiServiceProxyServiceHostFactory creates this host, and OnOpening adjusts every endpoint in the
 * description.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy
{
    using BRAREREN.MatchPoint.Common.Exceptions;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
    using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common;
    using Microsoft.SharePoint.Client.Services;
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Xml;

    /// <summary>
    /// Service host that supports larger content size
    /// </summary>
    public class CustomServiceHost : MultipleBaseAddressWebServiceHost
    {
        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024; the same limit caps buffer, message and string
        /// content sizes.
        /// </summary>
        private const int SizeLimit = 10485760;

        public CustomServiceHost(Type serviceType, params Uri[] baseAddresses)
                : base(serviceType, baseAddresses)
        {
        }

        protected override void OnOpening()
        {
            // The base host runs first so its endpoints are in the description before they are
            // adjusted.
            base.OnOpening();

            foreach (ServiceEndpoint endpoint in this.Description.Endpoints)
            {
                var binding = endpoint.Binding;

                // Increase the limit to accomdate for raw content in metadata
                if (binding is WebHttpBinding webHttpBinding)
                {
                    // Raw format lets ReadBodyAsString take the body as a Stream whatever the
                    // request's content type.
                    webHttpBinding.ContentTypeMapper = new ForceRawFormatContentTypeMapper();
                    webHttpBinding.MaxBufferSize = SizeLimit;
                    webHttpBinding.MaxReceivedMessageSize = SizeLimit;
                }

                // Set xmlreader quotas
                var quotas = new XmlDictionaryReaderQuotas
                {
                    MaxStringContentLength = SizeLimit,
                };

                // Reflection is used because ReaderQuotas is not declared on the base Binding
                // type, so each binding must expose that property.
                binding.GetType().GetProperty("ReaderQuotas").SetValue(binding, quotas, null);
            }
        }
    }
}
