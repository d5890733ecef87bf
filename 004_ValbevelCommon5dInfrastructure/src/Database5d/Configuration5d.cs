/*
 * Migration settings for Database5dContext: schema changes apply automatically, may lose data, and
 * are tracked under the given context key.
 */
using System.Data.Entity.Migrations;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    public sealed class Configuration5d : DbMigrationsConfiguration<Database5dContext>
	{
		public Configuration5d(string contextKey)
		{
			AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = true;
            ContextKey = contextKey;
        }
    }
}
