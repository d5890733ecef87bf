using System;
using Valbevel.Common5d.Infrastructure.Enums;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    /// <summary>
    /// Константы (имена таблиц, провайдеров и т. д.)
    /// </summary>
    public static class Database5dConstants
	{
		/// <summary>
		/// Имя базы данных. В PostgreSQL имя должно быть в точности таким.
		/// </summary>
		public static string Database5dName { get; } = "Smeta5dData";

		/// <summary>
		/// Имя таблицы с записями истории
		/// </summary>
		public static string Database5dTableName { get; } = "smeta5dtable";

		/// <summary>
		/// Название провайдера для PostgreSQL
		/// </summary>
		public static string PostgreSqlProvider => "Npgsql";

		/// <summary>
		/// Название провайдера для SQL Server.
		/// Должно совпадать с именем провайдера в DbConfig5d.cs
		/// </summary>
		public static string MsSqlProvider => "System.Data.SqlClient";

		/// <summary>
		/// Возвращает имя провайдера для подключения к базе данных
		/// </summary>
		/// <param name="dbType">Тип базы данных</param>
		/// <returns>Имя провайдера</returns>
		/// <exception cref="NotSupportedException">Провайдера с таким именем не существует</exception>
		public static string GetProvider(Database5dType dbType)
		{
			// Each value of Database5dType must map here and in Database5dContext.GetDbConnection;
			// a new type added only to the enum throws NotSupportedException.
			switch (dbType)
			{
				case Database5dType.Postgres:
					return PostgreSqlProvider;
				case Database5dType.MsSql:
					return MsSqlProvider;
				default:
					throw new NotSupportedException("Unknown database provider type!");
			}
		}
	}
}
