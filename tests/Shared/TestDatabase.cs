// Test helper (linked into the test projects): a fresh SQLite database file, the stand-in for the service
// application's SQL Server database, provisioned from the schema script the service application runs
// (007 Template/sql/BRAREREN.MatchPoint.SharePoint.Api.ServiceApp/ApiServiceDatabase.sql).
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BRAREREN.MatchPoint.Tests
{
    public static class TestDatabase
    {
        private const string ServiceAppFolder = "BRAREREN.MatchPoint.SharePoint.Api.ServiceApp";

        /// <summary>The repository folder, found upwards from the test assembly's folder.</summary>
        public static string RepositoryRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, ServiceAppFolder))) dir = dir.Parent;
                return dir?.FullName ?? throw new DirectoryNotFoundException(ServiceAppFolder + " not found above " +
                    AppDomain.CurrentDomain.BaseDirectory);
            }
        }

        public static string SchemaPath => Path.Combine(RepositoryRoot, ServiceAppFolder, "Template", "sql",
            "BRAREREN.MatchPoint.SharePoint.Api.ServiceApp", "ApiServiceDatabase.sql");

        /// <summary>Creates a new database file with the full schema; returns its connection string
        /// ("Data Source=/tmp/....db"), usable by the EF6 contexts and by EF Core's UseSqlite alike.
        /// The file is deleted when the test run ends.</summary>
        public static string Create()
        {
            SQLitePCL.Batteries_V2.Init();
            var file = Path.Combine(Path.GetTempPath(), "matchpoint-test-" + Guid.NewGuid().ToString("N") + ".db");
            var connectionString = "Data Source=" + file;
            using (var connection = new SqliteConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = File.ReadAllText(SchemaPath);
                command.ExecuteNonQuery();
            }
            EventHandler delete = (s, e) => File.Delete(file);
            AppDomain.CurrentDomain.DomainUnload += delete;
            AppDomain.CurrentDomain.ProcessExit += delete;
            return connectionString;
        }
    }
}
