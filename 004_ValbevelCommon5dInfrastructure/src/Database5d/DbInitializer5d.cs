/*
 * Brings the database up to date when the context initializes. It runs pending migrations against
 * the connection string, then the base create-if-missing step. For a PostgreSQL database that did
 * not exist before, it also sets the search path to dbo, then public.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using Valbevel.Common5d.Infrastructure.Enums;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    public class DbInitializer5d : CreateDatabaseIfNotExists<Database5dContext>
	{
		private readonly string _connectionString;
		private readonly string _providerName;
        private readonly string _contextKey;

        public DbInitializer5d(string connectionString, Database5dType dbType, string contextKey)
		{
			_connectionString = connectionString;
			_providerName = Database5dConstants.GetProvider(dbType);
            _contextKey = contextKey;
        }

        public override void InitializeDatabase(Database5dContext context)
		{
			// Read before migrating, because the migrator creates a missing database and a later
			// check would find it.
			var databaseExists = context.Database.Exists();

			var configuration = new Configuration5d(_contextKey)
			{
				TargetDatabase = new DbConnectionInfo(_connectionString, _providerName)
			};
			MigratorBase migrator = new DbMigrator(configuration);
			migrator.Update();

			base.InitializeDatabase(context);
			if (!databaseExists)
			{
				if (_providerName == Database5dConstants.PostgreSqlProvider)
				{
					// Targets the fixed name from Database5dConstants, whatever database the
					// connection string names.
					context.Database.ExecuteSqlCommand("ALTER database \"" + Database5dConstants.Database5dName + "\" SET search_path = dbo,public;");
				}
			}
		}
	}
}
