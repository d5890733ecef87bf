using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Configuration;
using Valbevel.Common5d.Infrastructure.Enums;
using Npgsql;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    /// <summary>
    /// Представляет контекст подключения к базе данных для версий 5D/4D
    /// </summary>
    public class Database5dContext : DbContext
	{
        private Database5dType _dbType;

        /// <summary>
        /// Записи истории файлов
        /// </summary>
        public DbSet<RecordData5d> RecordData { get; set; }

		/// <summary>
		/// Default constructor
		/// </summary>
		public Database5dContext()
		{
		}

        /// <summary>
        /// Constructor that connects to the database
        /// </summary>
        /// <param name="connectionString">A connection string to the database</param>
        /// <param name="dbType">Database type</param>
        /// <param name="contextKey">Context key for configuration initializer</param>
        public Database5dContext(string connectionString, Database5dType dbType, string contextKey) :
			base(GetDbConnection(connectionString, dbType), true)
		{
            _dbType = dbType;
			// The initializer is set and run inside the constructor, so every context built with a
			// connection string creates or migrates the database before the first query.
			Database.SetInitializer(new DbInitializer5d(connectionString, dbType, contextKey));
			// Passing true forces the initializer to run even if this context type was already
			// initialized in the process.
			Database.Initialize(true);
		}

		/// <summary>
		/// The connection is owned by the context (base is called with true) and is disposed with
		/// it.
		/// </summary>
		private static DbConnection GetDbConnection(string connectionString, Database5dType dbType)
		{
			switch (dbType)
			{
				case Database5dType.Postgres:
					return new NpgsqlConnection(connectionString);
				case Database5dType.MsSql:
					return new System.Data.SqlClient.SqlConnection(connectionString);
				default:
					throw new NotSupportedException(
						string.Format("Database type {0} is not supported", dbType));
			}
		}

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // On SQL Server all string properties become non-Unicode (varchar) to match the column
            // types declared on RecordData5d.
            if (_dbType == Database5dType.MsSql)
            {
                modelBuilder.Properties<string>().Configure(p => p.IsUnicode(false));

                // Without this, the IsUnicode(false) rule above would not keep DataXml as text.
                modelBuilder.Entity<RecordData5d>().Property(p => p.DataXml).HasColumnType("text");
            }
        }

	}
}
