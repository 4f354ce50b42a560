using System;
using System.Collections.Generic;
using System.Linq;
using BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Client;
using Microsoft.SharePoint.Administration;
using Logger = BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common.Logger;
using LicenseInformation = BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Common.LicenseInformation;

namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    /// <summary>
    /// Provides methods for creating new instances of the <see cref="ApiServiceApplication"/> class and related objects.
    /// </summary>
    public static class ApiServiceApplicationCreator
    {
        private static readonly char[] invalidServiceNameChars = new[] { ',', ':', '=' };

        /// <summary>
        /// Creates a new instance of the <see cref="ApiServiceApplication"/> class.
        /// </summary>
        /// <param name="name">The name of the service application.</param>
        /// <param name="service">The service that owns the service application.</param>
        /// <param name="applicationPool">The application pool in which the service application runs.</param>
        /// <param name="databaseParameters">The settings for the database that stores data for the service application.</param>
        /// <param name="enableAnonymousAccess">Determines whether anonymous access is enabled for all service endpoints for the service application.</param>
        /// <exception cref="System.ArgumentException">Name is <c>null</c> or an empty string.</exception>
        /// <returns>The new <see cref="ApiServiceApplication"/> instance.</returns>
        public static ApiServiceApplication Create(string name,
                                                   ApiService service,
                                                   SPIisWebServiceApplicationPool applicationPool,
                                                   SPDatabaseParameters databaseParameters,
                                                   bool enableAnonymousAccess, 
                                                   LicenseInformation licenseInformation = null,
                                                   AuthenticationConfig adfsConnectionParams = null,
                                                   List<string> mpAdmins = null)
        {
            // Validation runs before the database is created, so a rejected name leaves nothing
            // behind to clean up.
            ValidateName(name);

            // Create the service application database
            var database = ApiServiceDatabase.Create(databaseParameters);

            // Declared outside the try because the endpoints are added to it after the cleanup
            // block.
            ApiServiceApplication serviceApplication;
            try
            {
                // Create the service application
                serviceApplication = new ApiServiceApplication(name, service, applicationPool, database) { AnonymousAccessEnabled = enableAnonymousAccess };

                // Initialize the service application license information
                serviceApplication.LicenseInformation =
                    licenseInformation == null
                        ? new LicenseInformation(serviceApplication)
                        : new LicenseInformation(serviceApplication){LicenseHolder = licenseInformation.LicenseHolder, LicenseKey = licenseInformation.LicenseKey};

                // Initialize the adfs connection params
                serviceApplication.AuthenticationConfig =
                    adfsConnectionParams == null
                        ? new AuthenticationConfig(serviceApplication)
                        : new AuthenticationConfig(serviceApplication){UserName = adfsConnectionParams.UserName, 
                                                                       Password = adfsConnectionParams.Password,
                                                                       Domain = adfsConnectionParams.Domain,
                                                                       AdfsHostName = adfsConnectionParams.AdfsHostName,
                                                                       AdfsRelyingPartyIdentifier = adfsConnectionParams.AdfsRelyingPartyIdentifier};
                serviceApplication.Administrators = mpAdmins;

                // The application is saved before its child objects, since AuthenticationConfig
                // and LicenseInformation are persisted with it as their parent.
                serviceApplication.Update();
                serviceApplication.AuthenticationConfig.Update();
                serviceApplication.LicenseInformation.Update();
            }
            catch (Exception exception)
            {
                Logger.Error(Logger.Category.Server, "Exception: {0}", exception.Message);
                // if saving the new service application failed, remove the orphan service application database
                database.Delete();
                // Rethrows with the original stack after the database is deleted, so callers still
                // see the failure.
                throw;
            }

            // Endpoints are added only after a successful save; a failure here does not delete the
            // database, because it is outside the try.
            serviceApplication.AddServiceEndpoint("http", SPIisWebServiceBindingType.Http);
            serviceApplication.AddServiceEndpoint("https", SPIisWebServiceBindingType.Https, "secure");

            return serviceApplication;
        }

        internal static void ValidateName(string name)
        {

            // Null or empty names are rejected first so the later checks never run on a missing
            // name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("The name must not be empty.");
            }

            // Names containing ',', ':' or '=' are rejected outright; for example "a:b" fails
            // here.
            if (name.IndexOfAny(invalidServiceNameChars) >= 0)
            {
                throw new ArgumentException("The name contains invalid characters. Please specify another name.");
            }

            // Check if a service application with the same name already exists
            // ReSharper disable once AccessToStaticMemberViaDerivedType
            if (GetAllApplications().Any(serviceApplication => serviceApplication.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)))
            {
                throw new ArgumentException("Another Config Service Application with the same name already exists.");
            }
        }

        // ReSharper disable once MemberCanBePrivate.Global
        internal static ApiServiceApplication[] GetAllApplications()
        {
            // Returns only applications of this type that belong to the local farm's ApiService.
            return SPFarm.Local.Services.GetValue<ApiService>().Applications.OfType<ApiServiceApplication>().ToArray();
        }

    }
}
