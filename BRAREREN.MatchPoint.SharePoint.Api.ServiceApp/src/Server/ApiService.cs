/*
 * Acts as the farm-level SharePoint IIS web service that owns ApiServiceApplication instances and
 * answers central administration through IServiceAdministration. CreateApplication, CreateProxy
 * and GetApplicationTypeDescription throw NotSupportedException for any type other than
 * ApiServiceApplication. CreateApplication reuses an application already stored under this
 * service, or builds database parameters and hands creation to ApiServiceApplicationCreator.
 * CreateProxy needs an ApiServiceProxy already registered in the farm.
 */
using System;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using Microsoft.SharePoint.Administration;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    [System.Runtime.InteropServices.Guid("009711B7-BCD8-470E-A39A-3CD83EB048D0")]
    public class ApiService : SPIisWebService, IServiceAdministration
    {
        /// <summary>
        /// Starts as true for every instance, because the property initializer runs before either
        /// constructor body.
        /// </summary>
        public override bool AutoProvision { get; set; } = true;

        // ReSharper disable MemberCanBePrivate.Global
        public ApiService()
        {
        }

        /// <summary>
        /// Binds the new service to the given farm as its parent.
        /// </summary>
        public ApiService(SPFarm farm)
            : base(farm)
        {
        }
        // ReSharper restore MemberCanBePrivate.Global

        #region IServiceAdministration Members

        public SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplicationType != typeof(ApiServiceApplication))
            {
                throw new NotSupportedException();
            }

            // Already a service application with the same name?
            var serviceApplication = Farm.GetObject(name, Id, serviceApplicationType) as ApiServiceApplication;

            // A new application is created only when none with this name exists; an existing one
            // is returned unchanged, so repeated calls give the same object.
            if (serviceApplication == null)
            {
                // create database
                var dbParameters = SPDatabaseParameters.CreateParameters(name, SPDatabaseParameterOptions.GenerateUniqueName);

                // create service application
                serviceApplication = ApiServiceApplicationCreator.Create(name, this, provisioningContext.IisWebServiceApplicationPool, dbParameters, false);
            }

            return serviceApplication;
        }

        public SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplication.GetType() != typeof(ApiServiceApplication))
            {
                throw new NotSupportedException();
            }

            // The proxy service is looked up by an empty name directly under the farm, so it must
            // be registered before any proxy can be made.
            var proxyService = (ApiServiceProxy)Farm.GetObject(string.Empty, Farm.Id, typeof(ApiServiceProxy));

            if (proxyService == null)
            {
                throw new InvalidOperationException(string.Format("'{0}' does not exist in the farm", typeof(ApiServiceProxy).AssemblyQualifiedName));
            }

            // Returns the proxy already stored under this name, if there is one; otherwise it
            // builds a new proxy that points at the application's Uri.
            return proxyService.ApplicationProxies.GetValue<ApiServiceApplicationProxy>(name) ??
                   new ApiServiceApplicationProxy(name, proxyService, ((ApiServiceApplication)serviceApplication).Uri);
        }

        public SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType)
        {
            if (serviceApplicationType != typeof(ApiServiceApplication))
            {
                throw new NotSupportedException();
            }

            return new SPPersistedTypeDescription("MatchPoint Api Service Application", "MatchPoint Api Service Application");
        }

        public Type[] GetApplicationTypes()
        {
            return new[] { typeof(ApiServiceApplication) };
        }

        // Provides a link to access the configuration.
        public override SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            // Returns the same central administration page for any requested type, without the
            // type check the other members make.
            return new SPAdministrationLink("/_admin/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/EditForm.aspx");
        }
        #endregion
    }
}
