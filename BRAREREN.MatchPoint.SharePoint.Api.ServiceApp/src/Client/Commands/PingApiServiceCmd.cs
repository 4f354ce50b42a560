/*
 * Defines the PowerShell cmdlet Ping-MPApiService, which checks whether the API service answers
 * for a web application. It resolves the web application, builds a service context from that
 * application's proxy group and the default site subscription, calls ApiServiceClient.Ping and
 * writes the returned string to the pipeline.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using System;
using System.Management.Automation;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client.Commands
{
    [Cmdlet("Ping", "MPApiService")]

    public class PingApiServiceCmd : SPCmdlet
    {
        [Parameter(
            Position = 0,
            Mandatory = true,
            HelpMessage = "The associated web application.")]
        public SPWebApplicationPipeBind WebApplication;
        
        protected override void InternalProcessRecord()
        {
            // Falls back to the web application bound at the local host URL when no value is
            // bound.
            if (WebApplication == null)
            {
                WebApplication = new SPWebApplicationPipeBind("http://localhost");
            }

            SPWebApplication webApplication = WebApplication.Read();

            if (webApplication == null)
            {
                base.WriteError(new InvalidOperationException("Invalid web application."), ErrorCategory.ObjectNotFound, WebApplication);
                return;
            }

            try
            {
                // Building the context explicitly avoids relying on SPServiceContext.Current,
                // which the parameterless client constructor would use.
                SPServiceContext servicecontext = SPServiceContext.GetContext(webApplication.ServiceApplicationProxyGroup, SPSiteSubscriptionIdentifier.Default);

                ApiServiceClient client = new ApiServiceClient(servicecontext);
                string result = client.Ping();
                this.WriteObject(result);
            }
            catch (Exception ex)
            {
                // Any failure, including a NullReferenceException from a missing proxy, is written
                // as a non-terminating error.
                base.WriteError(ex, ErrorCategory.NotSpecified, null);
            }
        }
    }
}
