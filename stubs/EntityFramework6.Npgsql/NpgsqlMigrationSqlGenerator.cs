// Stand-in for EntityFramework6.Npgsql (the EF6 provider for PostgreSQL), which is not served here.
// PostgreSQL SQL for the migration operations that creating the 5D table takes: its table, the
// migrations history table and the history rows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Linq;

namespace Npgsql
{
    public class NpgsqlMigrationSqlGenerator : MigrationSqlGenerator
    {
        // History rows by the text of their statement, until the statement runs.
        private static readonly ConcurrentDictionary<string, NpgsqlParameter[]> PendingParameters =
            new ConcurrentDictionary<string, NpgsqlParameter[]>();

        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            var statements = new List<MigrationStatement>();
            foreach (var operation in migrationOperations)
            {
                switch (operation)
                {
                    case CreateTableOperation create:
                        var name = Name(create.Name);
                        statements.Add(new MigrationStatement { Sql = "CREATE SCHEMA IF NOT EXISTS " + name.Item1 });
                        var columns = create.Columns.Select(c => NpgsqlSqlGenerator.Quote(c.Name) + " " + ColumnType(c) + (c.IsNullable == false ? " NOT NULL" : string.Empty));
                        var primaryKey = create.PrimaryKey == null ? Enumerable.Empty<string>() : new[]
                        {
                            "CONSTRAINT " + NpgsqlSqlGenerator.Quote(create.PrimaryKey.Name) + " PRIMARY KEY ("
                                + string.Join(", ", create.PrimaryKey.Columns.Select(NpgsqlSqlGenerator.Quote)) + ")"
                        };
                        statements.Add(new MigrationStatement
                        {
                            Sql = "CREATE TABLE " + name.Item1 + "." + name.Item2 + " (" + string.Join(", ", columns.Concat(primaryKey)) + ")"
                        });
                        break;
                    case HistoryOperation history:
                        foreach (var tree in history.CommandTrees)
                        {
                            var command = new NpgsqlCommand();
                            new NpgsqlSqlGenerator(command).Generate(tree);
                            // The comment makes the text unique, so the interceptor finds these values.
                            var sql = "/* " + Guid.NewGuid() + " */ " + command.CommandText;
                            PendingParameters[sql] = command.Parameters.ToArray();
                            command.Parameters.Clear();
                            statements.Add(new MigrationStatement { Sql = sql });
                        }
                        break;
                    default:
                        // Operations other than creating a table and writing history rows throw in
                        // this stub, unlike EntityFramework6.Npgsql, whose generator also emits
                        // SQL for dropping tables, adding and altering columns, indexes and
                        // foreign keys.
                        throw new NotSupportedException("The stand-in provider has no SQL for " + operation.GetType().Name);
                }
            }
            return statements;
        }

        private static Tuple<string, string> Name(string name)
        {
            var dot = name.IndexOf('.');
            return dot < 0
                ? Tuple.Create(NpgsqlSqlGenerator.Quote("dbo"), NpgsqlSqlGenerator.Quote(name))
                : Tuple.Create(NpgsqlSqlGenerator.Quote(name.Substring(0, dot)), NpgsqlSqlGenerator.Quote(name.Substring(dot + 1)));
        }

        private static string ColumnType(ColumnModel column)
        {
            if (column.IsIdentity && column.Type == PrimitiveTypeKind.Int32)
                return "serial";
            var type = column.StoreType;
            if (type == null)
            {
                switch (column.Type)
                {
                    case PrimitiveTypeKind.Int32: type = "int4"; break;
                    case PrimitiveTypeKind.String: type = column.MaxLength.HasValue ? "varchar" : "text"; break;
                    case PrimitiveTypeKind.DateTime: type = "timestamp"; break;
                    case PrimitiveTypeKind.Binary: type = "bytea"; break;
                    case PrimitiveTypeKind.Boolean: type = "bool"; break;
                    // Only Int32, String, DateTime, Binary and Boolean columns get a type in this
                    // stub; EntityFramework6.Npgsql also maps kinds such as Int64, Decimal, Double
                    // and Guid, which throw here.
                    default: throw new NotSupportedException("The stand-in provider has no column type for " + column.Type);
                }
            }
            return type == "varchar" && column.MaxLength.HasValue && column.MaxLength < NpgsqlProviderManifest.VarcharMax ? type + "(" + column.MaxLength + ")" : type;
        }

        /// <summary>Gives a history statement its values when it runs.</summary>
        internal class ParameterInterceptor : IDbCommandInterceptor
        {
            public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
            {
                if (command is NpgsqlCommand npgsqlCommand && PendingParameters.TryRemove(command.CommandText, out var parameters))
                    npgsqlCommand.Parameters.AddRange(parameters);
            }

            public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }
            public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) { }
            public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) { }
            public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
            public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
        }
    }
}
