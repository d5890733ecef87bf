/*
 * Registers Entity Framework provider services and ADO.NET factories for PostgreSQL and SQL Server
 * under the names in Database5dConstants.
 */
using System.Data.Entity;
using System.Data.SqlClient;
using Npgsql;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    public class DbConfig5d : DbConfiguration
    {
        public DbConfig5d()
        {
            // DbInitializer5d builds DbConnectionInfo with these same names, so migrations depend
            // on them matching.
            SetProviderServices(Database5dConstants.PostgreSqlProvider, NpgsqlServices.Instance);
            SetProviderFactory(Database5dConstants.PostgreSqlProvider, NpgsqlFactory.Instance);

            SetProviderServices(Database5dConstants.MsSqlProvider, System.Data.Entity.SqlServer.SqlProviderServices.Instance);
            SetProviderFactory(Database5dConstants.MsSqlProvider, SqlClientFactory.Instance);
        }
	}
}
