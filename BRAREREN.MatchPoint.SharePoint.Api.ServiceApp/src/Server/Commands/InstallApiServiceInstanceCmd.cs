/*
 * Defines the Install-MPApiServiceInstance PowerShell cmdlet, which puts an ApiServiceInstance on
 * one farm server and can start it. InternalProcessRecord first requires the farm-wide ApiService.
 * It then resolves the target server and reuses that server's existing instance, or creates and
 * saves a new one. Only when -Provision is set does it pass the instance on to
 * ProvisionServiceInstance, which starts it in place on the local server and through a one-time
 * timer job on any other server.
 */
using System;
using System.Management.Automation;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server.Commands
{
    [Cmdlet(VerbsLifecycle.Install, "MPApiServiceInstance")]
    public sealed class InstallApiServiceInstanceCmd : SPCmdlet
    {
        [Parameter(Position = 0, Mandatory = false, HelpMessage = "If enabled, the Api Service Instance is provisioned (started).")]
        public SwitchParameter Provision;

        [Parameter(Position = 1, Mandatory = false, HelpMessage = "Specifies the server, where the Api Service Instance is installed. The local machine is used if no server is specified.")]
        public SPServerPipeBind Server;

        protected override void InternalProcessRecord()
        {
            // Each instance is tied to this farm service, so without it nothing can be installed;
            // the cmdlet reports the error and stops.
            ApiService service = SPFarm.Local.Services.GetValue<ApiService>();
            if (service == null)
            {
                WriteError(new InvalidOperationException("The MatchPoint Config Service is not installed. Make sure that the MatchPoint Config Service farm feature is activated."),
                    ErrorCategory.ObjectNotFound, null);
                return;
            }

            // With no -Server the local machine is used; a null result from Read() is reported as
            // an invalid argument.
            SPServer targetServer = Server == null ? SPServer.Local : Server.Read();
            if (targetServer == null)
            {
                WriteError(new InvalidOperationException("The server specified does not exist."), ErrorCategory.InvalidArgument, this);
                return;
            }

            ApiServiceInstance serviceInstance = targetServer.ServiceInstances.GetValue<ApiServiceInstance>();
            try
            {
                // Running the cmdlet twice on one server keeps the existing instance, and only a
                // newly created one is saved with Update().
                if (serviceInstance == null)
                {
                    serviceInstance = new ApiServiceInstance(targetServer, service);
                    serviceInstance.Update();
                }

                if (Provision)
                {
                    ProvisionServiceInstance(serviceInstance);
                }
            }
            catch (Exception ex)
            {
                WriteError(ex, ErrorCategory.NotSpecified, serviceInstance);
            }
        }

        private static void ProvisionServiceInstance(ApiServiceInstance serviceInstance)
        {
            // An instance that is already Online is left alone, so a repeated -Provision does
            // nothing more.
            if (serviceInstance.Status != SPObjectStatus.Online)
            {
                // Provision() acts on the current machine, so an instance on another server is
                // started by a service instance job with its provisioning flag set.
                if (serviceInstance.Server.Id == SPServer.Local.Id)
                {
                    serviceInstance.Provision();
                }
                else
                {
                    // Start remote server instance
                    var remoteServerJob = new SPServiceInstanceJobDefinition(serviceInstance, true);
                    // Scheduled for now, the one-time job runs at the next timer poll once
                    // Update() has saved it.
                    remoteServerJob.Schedule = new SPOneTimeSchedule(DateTime.Now);
                    remoteServerJob.Update();
                }
            }
        }
    }
}
