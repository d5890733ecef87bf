// Stand-in for EntityFramework6.Npgsql (the EF6 provider for PostgreSQL), which is not served here.
// It covers only what Valbevel.Common5d.Infrastructure needs: whether the database exists and
// creating it, the automatic migrations of its one table and the history table, and the queries,
// inserts, updates and deletes run on them. SQL is generated for PostgreSQL with values as
// parameters and runs through the real Npgsql.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Entity.Migrations.Sql;

namespace Npgsql
{
    public class NpgsqlServices : DbProviderServices
    {
        public static NpgsqlServices Instance { get; } = new NpgsqlServices();

        private NpgsqlServices()
        {
            AddDependencyResolver(new SingletonDependencyResolver<Func<MigrationSqlGenerator>>(
                () => new NpgsqlMigrationSqlGenerator(), "Npgsql"));
            // Migration statements carry no parameters: this hands them the values of the history rows.
            DbInterception.Add(new NpgsqlMigrationSqlGenerator.ParameterInterceptor());
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var command = new NpgsqlCommand();
            new NpgsqlSqlGenerator(command).Generate(commandTree);
            return new CommandDefinition(command);
        }

        private class CommandDefinition : DbCommandDefinition
        {
            private readonly NpgsqlCommand _prototype;

            public CommandDefinition(NpgsqlCommand prototype)
            {
                _prototype = prototype;
            }

            public override DbCommand CreateCommand() => _prototype.Clone();
        }

        protected override string GetDbProviderManifestToken(DbConnection connection) => NpgsqlProviderManifest.Token;

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => new NpgsqlProviderManifest();

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var exists = false;
            UsingPostgresDb((NpgsqlConnection)connection, commandTimeout, command =>
            {
                command.CommandText = "SELECT count(*) FROM pg_catalog.pg_database WHERE datname = @name";
                command.Parameters.AddWithValue("name", connection.Database);
                exists = Convert.ToInt32(command.ExecuteScalar()) > 0;
            });
            return exists;
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            // The tables are made by the migrations that follow.
            UsingPostgresDb((NpgsqlConnection)connection, commandTimeout, command =>
            {
                command.CommandText = "CREATE DATABASE " + NpgsqlSqlGenerator.Quote(connection.Database);
                command.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Runs on the server's maintenance database "postgres" with the same credentials, since the
        /// database asked about may not exist.
        /// </summary>
        private static void UsingPostgresDb(NpgsqlConnection connection, int? commandTimeout, Action<NpgsqlCommand> action)
        {
            var builder = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "postgres", Pooling = false };
            using (var postgres = connection.CloneWith(builder.ConnectionString))
            using (var command = postgres.CreateCommand())
            {
                postgres.Open();
                if (commandTimeout.HasValue)
                    command.CommandTimeout = commandTimeout.Value;
                action(command);
            }
        }
    }
}
