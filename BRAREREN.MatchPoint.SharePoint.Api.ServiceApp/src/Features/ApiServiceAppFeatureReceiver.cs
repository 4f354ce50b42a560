/*
 * Registers and removes the farm-wide objects of the MatchPoint Api service when the feature is
 * activated or deactivated. Activation creates the service, the service proxy and a service
 * instance on each server whose role is not Invalid, each only when it is missing, so activating
 * again adds no duplicates. Deactivation removes them in the opposite order: service applications,
 * application proxies, service instances, then the service proxy and the service. Children are
 * removed before the objects they belong to.
 */
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Features
{
    /// <summary>
    /// MatchPoint Api Service Application instance event receiver
    /// </summary>
    [Guid("e538ff84-0632-4ab6-8eb4-f30290752983")]
    public class ApiServiceAppFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Get or create the global service for this service type
            ApiService appService = SPFarm.Local.Services.GetValue<ApiService>();
            // Only created if missing. Update registers the new service in the farm's
            // configuration.
            if (appService == null)
            {
                appService = new ApiService(SPFarm.Local);
                appService.Update();
            }

            // Get or create the global service proxy for this service type
            if (SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>() == null)
            {
                ApiServiceProxy serviceProxy = new ApiServiceProxy(SPFarm.Local);
                serviceProxy.Update();
            }

            // Create service instance for all application servers in the farm
            foreach (SPServer spServer in SPFarm.Local.Servers.Where(s => s.Role != SPServerRole.Invalid))
            {
                // Servers that already have an instance are skipped, which keeps repeated
                // activation free of duplicates.
                if (spServer.ServiceInstances.GetValue<ApiServiceInstance>() == null)
                {
                    ApiServiceInstance service = new ApiServiceInstance(spServer, appService);
                    service.Update();
                }
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Delete all service applications and proxies
            ApiService service = SPFarm.Local.Services.GetValue<ApiService>();
            if (service != null)
            {
                foreach (SPServiceApplication app in service.Applications.OfType<ApiServiceApplication>())
                {
                    // Unprovision(false) leaves the applications' data in place before the
                    // configuration objects are deleted.
                    app.Unprovision(false);
                    app.Delete();
                }
            }

            ApiServiceProxy serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ApiServiceProxy>();
            if (serviceProxy != null)
            {
                foreach (SPServiceApplicationProxy proxy in serviceProxy.ApplicationProxies.OfType<Client.ApiServiceApplicationProxy>())
                {
                    proxy.Unprovision();
                    proxy.Delete();
                }
            }

            // Unlike activation, every server is checked, whatever its role, so no instance is
            // left behind.
            foreach (SPServer spServer in SPFarm.Local.Servers)
            {
                // Delete the service instance
                var serviceInstance = spServer.ServiceInstances.GetValue<ApiServiceInstance>();
                if (serviceInstance != null)
                {
                    serviceInstance.Delete();
                }
            }

            // The service proxy and the service are removed last, after everything that belongs to
            // them is gone.
            if (serviceProxy != null)
            {
                serviceProxy.Unprovision();
                serviceProxy.Delete();
            }

            if (service != null)
            {
                // Delete the service
                service.Unprovision();
                service.Delete();
            }
        }
    }
}
