/*
 * Runs Database5dContext against the PostgreSQL server named by the CADLIB5D_PG environment
 * variable, or a localhost default. The constructor drops the 5D database before every test, so
 * each test starts with no database and the first context opened must create and migrate it. Later
 * contexts in the same test then open the existing database. Reads go both through the entity set
 * and through raw SQL, which checks the stored column text as well as the mapped enum.
 */
using System;
using System.Linq;
using Npgsql;
using Valbevel.Common5d.Infrastructure.Database5d;
using Valbevel.Common5d.Infrastructure.Enums;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The 5D database (004) on the PostgreSQL server that CADLIB5D_PG names (README), through the
    /// stand-in EF6 provider; the database Smeta5dData is dropped first.
    /// </summary>
    public class Database5dTests
    {
        /// <summary>
        /// Passed to every context opened here, so all of them share one migration history.
        /// </summary>
        private const string ContextKey = "CadLib5dPlugin.Database5d.Database5dContext";

        private static readonly string Server =
            Environment.GetEnvironmentVariable("CADLIB5D_PG") ?? "Host=localhost;Port=5432;Username=smeta5d;Password=smeta5d";

        /// <summary>
        /// Same server with the 5D database name appended.
        /// </summary>
        private static readonly string ConnectionString = Server + ";Database=" + Database5dConstants.Database5dName;

        public Database5dTests()
        {
            // Connects to the maintenance database postgres, since a database cannot be dropped
            // from a session connected to it. WITH (FORCE) ends other sessions that would
            // otherwise block the drop.
            using (var connection = new NpgsqlConnection(Server + ";Database=postgres"))
            using (var command = new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + Database5dConstants.Database5dName + "\" WITH (FORCE)", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            // Pooled connections to the dropped database would make it look as if it still existed.
            NpgsqlConnection.ClearAllPools();
        }

        private static Database5dContext Open() => new Database5dContext(ConnectionString, Database5dType.Postgres, ContextKey);

        [Fact]
        public void CreatesTheDatabase_SavesUpdatesAndDeletesRecords_ASecondContextMigratesNothing()
        {
            // The first context creates the database. The id is read only after SaveChanges, which
            // fills in the generated key.
            int id;
            using (var db = Open())
            {
                var record = new RecordData5d
                {
                    DateTime = new DateTime(2024, 5, 6, 7, 8, 9),
                    UserName = "PC # user",
                    ProjectName = "Проект",
                    ProjectId = "{0A1B}",
                    Type = RecordData5dType.OutZip,
                    DataXml = "<Document/>",
                    Description = "описание"
                };
                db.RecordData.Add(record);
                db.SaveChanges();
                id = record.id;
            }

            using (var db = Open())
            {
                // Exactly one history row shows the second context applied no further migration.
                Assert.Single(db.Database.SqlQuery<string>("SELECT \"MigrationId\" FROM dbo.\"__MigrationHistory\"").ToList());
                var record = db.RecordData.FirstOrDefault(r => r.id == id);
                Assert.Equal(RecordData5dType.OutZip, record.Type);
                // The enum is stored as its name text in the type column.
                Assert.Equal("OutZip", db.Database.SqlQuery<string>("SELECT type FROM dbo.smeta5dtable").Single());
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), record.DateTime);
                Assert.Equal("Проект", record.ProjectName);

                // The change is checked from a third context, so it is read from the database, not
                // from this context's cache.
                record.Type = RecordData5dType.OkZip;
                db.SaveChanges();
            }

            using (var db = Open())
            {
                var record = db.RecordData.Single();
                Assert.Equal(RecordData5dType.OkZip, record.Type);
                db.RecordData.Remove(record);
                db.SaveChanges();
                Assert.False(db.RecordData.Any());
            }
        }

        [Fact]
        public void TheTypeTextIsParsedIgnoringCase_AnUnknownTypeFailsToLoad()
        {
            using (var db = Open())
            {
                // Raw SQL bypasses the enum mapping, so any text can be put in the type column;
                // RETURNING hands back the generated id.
                const string insert = "INSERT INTO dbo.smeta5dtable (datetime, type) VALUES (@p0, @p1) RETURNING id";
                // Lower-case "okzip" must still load as OkZip.
                var okZip = db.Database.SqlQuery<int>(insert, DateTime.Now, "okzip").Single();
                var unknown = db.Database.SqlQuery<int>(insert, DateTime.Now, "Estimate").Single();

                Assert.Equal(RecordData5dType.OkZip, db.RecordData.Single(r => r.id == okZip).Type);
                // The unknown text fails when the row is loaded, with an ArgumentException whose
                // message names it.
                var e = Assert.Throws<ArgumentException>(() => db.RecordData.Single(r => r.id == unknown));
                Assert.Contains("Estimate", e.Message);
            }
        }
    }
}
