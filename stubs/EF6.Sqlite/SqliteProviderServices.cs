// Stand-in for SQL Server under Entity Framework 6 (EF6.Sqlite provider): the provider services, ADO.NET provider
// factory, default connection factory and code-based configuration. The provider manifest is EF6's SQL Server
// manifest, so the models' SQL Server column types (datetime2, rowversion, nvarchar(max)) stay valid; the data
// lives in one SQLite file ("Data Source=/path/file.db"), whose schema comes from ApiServiceDatabase.sql.
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.IO;
using Microsoft.Data.Sqlite;

namespace EF6.Sqlite
{
    public sealed class SqliteProviderServices : DbProviderServices
    {
        public const string ProviderInvariantName = "EF6.Sqlite";
        public const string ManifestToken = "2008";
        public static readonly SqliteProviderServices Instance = new SqliteProviderServices();

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
            => new TreeCommandDefinition(commandTree);

        protected override string GetDbProviderManifestToken(DbConnection connection) => ManifestToken;

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
            => SqlProviderServices.Instance.GetProviderManifest(manifestToken);

        /// <summary>The database exists when its file does; EF6's initializer then creates nothing.</summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var source = new SqliteConnectionStringBuilder(connection.ConnectionString).DataSource;
            return source == ":memory:" || File.Exists(source);
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
            => throw new NotSupportedException("EF6.Sqlite creates no schema: provision the database from ApiServiceDatabase.sql.");

        /// <summary>The schema comes from the script, so no context runs a database initializer (which would
        /// probe migration-history tables inside suppressed TransactionScopes that Mono leaves behind).</summary>
        public override object GetService(Type type, object key)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDatabaseInitializer<>))
                return Activator.CreateInstance(typeof(NullDatabaseInitializer<>).MakeGenericType(type.GetGenericArguments()));
            return base.GetService(type, key);
        }

        private sealed class TreeCommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandTree tree;

            public TreeCommandDefinition(DbCommandTree tree) => this.tree = tree;

            public override DbCommand CreateCommand()
            {
                var command = new EfSqliteCommand { Tree = tree };
                foreach (var p in tree.Parameters)
                    command.Parameters.Add(new SqliteParameter { ParameterName = p.Key });
                return command;
            }
        }
    }

    public sealed class SqliteProviderFactory : DbProviderFactory
    {
        public static readonly SqliteProviderFactory Instance = new SqliteProviderFactory();

        public override DbConnection CreateConnection() => new EfSqliteConnection();
        public override DbCommand CreateCommand() => new EfSqliteCommand();
        public override DbParameter CreateParameter() => new SqliteParameter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new SqliteConnectionStringBuilder();
    }

    /// <summary>EF6's default connection factory: a connection string "Data Source=/path/file.db" opens that SQLite file.</summary>
    public sealed class SqliteConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString) => new EfSqliteConnection(nameOrConnectionString);
    }

    /// <summary>Code-based registration, for hosts whose configuration file does not register the provider.</summary>
    public sealed class SqliteDbConfiguration : DbConfiguration
    {
        private static readonly object Gate = new object();
        private static bool registered;

        public SqliteDbConfiguration()
        {
            SetProviderFactory(SqliteProviderServices.ProviderInvariantName, SqliteProviderFactory.Instance);
            SetProviderServices(SqliteProviderServices.ProviderInvariantName, SqliteProviderServices.Instance);
            SetDefaultConnectionFactory(new SqliteConnectionFactory());
        }

        /// <summary>Installs this configuration once, before the first context is used.</summary>
        public static void Register()
        {
            lock (Gate)
            {
                if (registered) return;
                registered = true;
                SetConfiguration(new SqliteDbConfiguration());
            }
        }
    }
}
