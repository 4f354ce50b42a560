// Stands in for SharePoint Server's object model (written for this project): content databases on SQLite. A
// database's file is the setting "DatabaseFile" with "{0}" replaced by the database name (without "{0}" every
// database uses that one file); by default <temp>/SPFarm/<name>.db. DatabaseConnectionString is
// "Data Source=<file>", and SPDatabase.Provision(connectionString, scriptPath, options) runs a SQL script on it.
// A data source (database server) is registered in the farm as a server with role Invalid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.SharePoint.Administration
{
    public enum SPDatabaseParameterOptions
    {
        None,
        GenerateUniqueName
    }

    public sealed class SPDatabaseParameters
    {
        private SPDatabaseParameters()
        {
        }

        public string Database { get; private set; }

        public string DatabaseServer { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public string FailoverPartner { get; private set; }

        public static SPDatabaseParameters CreateParameters(string database, SPDatabaseParameterOptions options)
        {
            return CreateParameters(database, null, null, null, null, options);
        }

        public static SPDatabaseParameters CreateParameters(string database, string server, string username, string password, string failoverPartner, SPDatabaseParameterOptions options)
        {
            if (string.IsNullOrEmpty(database))
                throw new ArgumentException("The database name must not be empty.");
            return new SPDatabaseParameters
            {
                Database = options == SPDatabaseParameterOptions.GenerateUniqueName ? database + "_" + Guid.NewGuid().ToString("N") : database,
                DatabaseServer = string.IsNullOrEmpty(server) ? Environment.MachineName : server,
                Username = username,
                Password = password,
                FailoverPartner = string.IsNullOrEmpty(failoverPartner) ? null : failoverPartner
            };
        }

        /// <summary>The database service instance of the data source, registered in the farm when missing.</summary>
        public SPDatabaseServiceInstance EnsureServiceInstance()
        {
            var farm = SPFarm.Local;
            var server = farm.Servers.FirstOrDefault(s => SPPersistedObject.NameIs(s, DatabaseServer));
            if (server == null)
            {
                server = new SPServer(DatabaseServer, farm, SPServerRole.Invalid);
                server.Update();
            }

            var instance = server.ServiceInstances.GetValue<SPDatabaseServiceInstance>();
            if (instance == null)
            {
                instance = new SPDatabaseServiceInstance(server);
                instance.Provision();
            }

            return instance;
        }
    }

    public sealed class SPDatabaseServiceInstance : SPServiceInstance
    {
        private SPDatabaseServiceInstance()
        {
        }

        internal SPDatabaseServiceInstance(SPServer server)
            : base(string.Empty, server, null)
        {
        }

        public string NormalizedDataSource => Server.Name;
    }

    public class SPDatabase : SPPersistedObject
    {
        [Persisted] private string username;
        [Persisted] private string password;
        [Persisted] private string failoverServer;

        static SPDatabase()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        protected SPDatabase()
        {
        }

        protected SPDatabase(string name, SPDatabaseServiceInstance serviceInstance)
            : base(name, serviceInstance)
        {
        }

        public enum DatabaseOptions
        {
        }

        public string Username
        {
            get => username;
            set => username = value;
        }

        public string Password
        {
            get => password;
            set => password = value;
        }

        public SPDatabaseServiceInstance ServiceInstance => (SPDatabaseServiceInstance)Parent;

        public SPServer Server => ServiceInstance.Server;

        public SPServer FailoverServer => failoverServer == null ? null : new SPServer(failoverServer, null, SPServerRole.Invalid);

        public string DatabaseConnectionString => "Data Source=" + DataFile;

        public bool Exists => File.Exists(DataFile);

        private string DataFile
        {
            get
            {
                var pattern = Settings.Get("DatabaseFile") ?? Path.Combine(Path.GetTempPath(), "SPFarm", "{0}.db");
                return Path.GetFullPath(pattern.Replace("{0}", Name));
            }
        }

        public void AddFailoverServiceInstance(string failoverDataSource)
        {
            failoverServer = string.IsNullOrEmpty(failoverDataSource) ? null : failoverDataSource;
        }

        /// <summary>True when the database holds no tables.</summary>
        public bool IsEmpty()
        {
            using (var connection = Open(DatabaseConnectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table'";
                return Convert.ToInt64(command.ExecuteScalar()) == 0;
            }
        }

        /// <summary>SQLite has no logins; the database file is open to the process.</summary>
        public void GrantOwnerAccessToDatabaseAccount()
        {
        }

        /// <summary>SQLite has no logins; the database file is open to the process.</summary>
        public void GrantAccess(SecurityIdentifier identity, string role)
        {
        }

        /// <summary>Drops the database: its file is deleted.</summary>
        public override void Unprovision()
        {
            if (Exists)
                File.Delete(DataFile);
            base.Unprovision();
        }

        /// <summary>Runs the SQL script at <paramref name="scriptPath"/> (batches split at GO lines) on the database
        /// in one transaction.</summary>
        public static void Provision(string connectionString, string scriptPath, Dictionary<DatabaseOptions, bool> options)
        {
            var script = File.ReadAllText(scriptPath);
            using (var connection = Open(connectionString))
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0)
                        continue;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = batch;
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        private static SqliteConnection Open(string connectionString)
        {
            var file = new SqliteConnectionStringBuilder(connectionString).DataSource;
            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(folder);
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
