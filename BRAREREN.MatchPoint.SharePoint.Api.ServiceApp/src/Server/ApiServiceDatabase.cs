/*
 * Defines the SharePoint database object that backs the Api service application, and the steps
 * that create and provision it. Create builds the object from SPDatabaseParameters, rejects a name
 * and server pair already used by another Api service application, and persists it. Provision
 * later runs the setup SQL script only when the database is missing or empty, grants owner rights,
 * and marks the database Online. Status starts as Disabled at construction, moves through
 * Provisioning to Online, and each change is saved with Update.
 */
namespace BRAREREN.MatchPoint.SharePoint.Api.ServiceApp.Server
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using global::Microsoft.SharePoint.Administration;
    using global::Microsoft.SharePoint.Utilities;

    internal sealed class ConfigServiceDatabaseInstance : IDisposable
    {
        private readonly ApiServiceDatabase database;

        public ConfigServiceDatabaseInstance(ApiServiceDatabase database)
        {
            this.database = database;
        }

        public void Dispose()
        {
        }
    }

    [Guid("E46816F6-B071-4B78-925B-6043A0A551D9")]
    public class ApiServiceDatabase : SPDatabase
    {
        // Constants
        private static readonly Version minSupportedDbVersion = new Version(4, 0, 9, 0);

        public ApiServiceDatabase()
        {
        }

        public ApiServiceDatabase(string name, SPDatabaseServiceInstance serviceInstance) : base(name, serviceInstance)
        {
            this.Status = SPObjectStatus.Disabled;
        }

        internal static ApiServiceDatabase Create(SPDatabaseParameters dbParameters)
        {
            SPDatabaseServiceInstance instance = dbParameters.EnsureServiceInstance();
            ApiServiceDatabase database = new ApiServiceDatabase(dbParameters.Database, instance);
            database.Username = dbParameters.Username;
            database.Password = dbParameters.Password;
            database.AddFailoverServiceInstance(dbParameters.FailoverPartner);
            ValidateDatabase(database);
            if (database.Exists)
            {
                database.Update(true);
            }
            else
            {
                database.Update();
            }
            return database;
        }

        private static void ValidateDatabase(ApiServiceDatabase db)
        {
            string databaseName = db.Name;
            string dataSource = db.Server.Name;
            // Scans the existing Api service applications so that no two of them share one
            // database. For example, a new 'ApiDb' on 'SQL01' is rejected if an application
            // already uses 'apidb' on 'sql01'.
            foreach (ApiServiceApplication app in ApiServiceApplicationCreator.GetAllApplications())
            {
                // The database name and the server name compare case-insensitively.
                if (String.Equals(databaseName, app.Database.Name, StringComparison.OrdinalIgnoreCase) && String.Equals(dataSource, app.Database.ServiceInstance.NormalizedDataSource, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException(String.Format("The database '{0}' on '{1}' is already in use by the MatchPoint Api Service Application '{2}'.", databaseName, dataSource, app.Name));
                }
            }
            // Check if the database exists
            db.IsExistingDatabase();
        }

        public override void Provision()
        {
            // An Online database returns at once, so repeated calls neither rerun the script nor
            // reapply the grant.
            if (this.Status == SPObjectStatus.Online)
            {
                return;
            }
            // The SQL script runs only for a database that is absent or empty. An existing
            // non-empty database keeps its data and only receives the owner grant below.
            if (!IsExistingDatabase())
            {
                // The Provisioning status is saved before the script runs, so the farm records the
                // in-progress state while the schema is built.
                this.Status = SPObjectStatus.Provisioning;
                this.Update();
                // The script path is resolved under the setup Template folder for the current
                // compatibility level.
                String path = SPUtility.GetVersionedGenericSetupPath(@"Template\sql\BRAREREN.MatchPoint.SharePoint.Api.ServiceApp\ApiServiceDatabase.sql", SPUtility.ContextCompatibilityLevel);
                SPDatabase.Provision(this.DatabaseConnectionString, path, new Dictionary<SPDatabase.DatabaseOptions, bool>());
            }
            this.GrantOwnerAccessToDatabaseAccount();
            this.Status = SPObjectStatus.Online;
            this.Update();
        }

        private bool IsExistingDatabase()
        {
            // A database counts as existing only if it both exists and is not empty. An empty
            // database is treated as missing, so Provision fills it with the script.
            return this.Exists && !this.IsEmpty();
        }

        internal void GrantApplicationPoolAccess(System.Security.Principal.SecurityIdentifier processSecurityIdentifier)
        {
            // The given process identity is added to the db_owner role on this database.
            this.GrantAccess(processSecurityIdentifier, "db_owner");
        }
    }
}
