// Stand-in for EntityFramework6.Npgsql (the EF6 provider for PostgreSQL), which is not served here.
// Turns the command trees of single-table queries, inserts, updates and deletes into PostgreSQL SQL.
// Every value goes in as a parameter. Each relational node is its own sub-select.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using NpgsqlTypes;

namespace Npgsql
{
    internal class NpgsqlSqlGenerator
    {
        private readonly NpgsqlCommand _command;
        // Variable names written under another alias; a null alias writes columns unqualified.
        private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>();
        private int _aliasCount;

        public NpgsqlSqlGenerator(NpgsqlCommand command)
        {
            _command = command;
        }

        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        public void Generate(DbCommandTree tree)
        {
            foreach (var parameter in tree.Parameters)
                _command.Parameters.Add(new NpgsqlParameter(parameter.Key, DbType(parameter.Value)));
            switch (tree)
            {
                case DbQueryCommandTree query:
                    _command.CommandText = Select(query.Query);
                    break;
                case DbInsertCommandTree insert:
                    _aliases[insert.Target.VariableName] = null;
                    _command.CommandText = "INSERT INTO " + Table(insert.Target.Expression)
                        + (insert.SetClauses.Count == 0
                            ? " DEFAULT VALUES"
                            : " (" + string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Scalar(c.Property)))
                              + ") VALUES (" + string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Scalar(c.Value))) + ")")
                        + Returning(insert.Returning);
                    break;
                case DbUpdateCommandTree update:
                    _aliases[update.Target.VariableName] = null;
                    _command.CommandText = "UPDATE " + Table(update.Target.Expression) + " SET "
                        + string.Join(", ", update.SetClauses.Cast<DbSetClause>().Select(c => Scalar(c.Property) + " = " + Scalar(c.Value)))
                        + " WHERE " + Scalar(update.Predicate) + Returning(update.Returning);
                    break;
                case DbDeleteCommandTree delete:
                    _aliases[delete.Target.VariableName] = null;
                    _command.CommandText = "DELETE FROM " + Table(delete.Target.Expression) + " WHERE " + Scalar(delete.Predicate);
                    break;
                default:
                    throw new NotSupportedException("The stand-in provider does not run " + tree.GetType().Name);
            }
        }

        public static string Table(DbExpression scan)
        {
            var set = ((DbScanExpression)scan).Target;
            return Quote(set.Schema ?? "dbo") + "." + Quote(set.Table ?? set.Name);
        }

        private string Returning(DbExpression returning)
        {
            if (returning == null)
                return string.Empty;
            var row = (DbNewInstanceExpression)returning;
            var columns = ((RowType)row.ResultType.EdmType).Properties;
            return " RETURNING " + string.Join(", ", row.Arguments.Select((a, i) => Scalar(a) + " AS " + Quote(columns[i].Name)));
        }

        /// <summary>A whole SELECT statement for a relational expression.</summary>
        private string Select(DbExpression e)
        {
            switch (e)
            {
                case DbScanExpression _:
                    return "SELECT * FROM " + Table(e);
                case DbFilterExpression filter:
                    return "SELECT * FROM " + From(filter.Input) + " WHERE " + Scalar(filter.Predicate);
                case DbProjectExpression project:
                    return "SELECT " + Columns(project.Projection) + " FROM " + FromSorted(project.Input);
                case DbSortExpression sort:
                    return "SELECT * FROM " + From(sort.Input) + OrderBy(sort.SortOrder);
                case DbSkipExpression skip:
                    return "SELECT * FROM " + From(skip.Input) + OrderBy(skip.SortOrder) + " OFFSET " + Scalar(skip.Count);
                case DbLimitExpression limit:
                    // A sorted argument keeps its ORDER BY: the limit is appended to it.
                    var sorted = limit.Argument is DbSortExpression
                        || limit.Argument is DbProjectExpression p && p.Input.Expression is DbSortExpression;
                    var argument = Select(limit.Argument);
                    return (sorted ? argument : "SELECT * FROM (" + argument + ") AS " + Quote("L" + ++_aliasCount))
                        + " LIMIT " + Scalar(limit.Limit);
                case DbGroupByExpression groupBy:
                    _aliases[groupBy.Input.GroupVariableName] = groupBy.Input.VariableName;
                    var names = ((RowType)((CollectionType)groupBy.ResultType.EdmType).TypeUsage.EdmType).Properties;
                    var keys = groupBy.Keys.Select(Scalar).ToList();
                    var items = keys.Concat(groupBy.Aggregates.Select(Aggregate)).Select((s, i) => s + " AS " + Quote(names[i].Name));
                    return "SELECT " + string.Join(", ", items) + " FROM " + From(groupBy.Input.Expression, groupBy.Input.VariableName)
                        + (keys.Count == 0 ? string.Empty : " GROUP BY " + string.Join(", ", keys));
                case DbNewInstanceExpression rows:
                    // A collection of single values, as EF builds for "SELECT ... FROM (SELECT 1 AS X)".
                    return string.Join(" UNION ALL ", rows.Arguments.Select(a => "SELECT " + Scalar(a) + " AS " + Quote("X")));
                default:
                    // Relational nodes other than scan, filter, projection, sort, skip, limit,
                    // group-by and a row of values throw in this stub, while
                    // EntityFramework6.Npgsql also translates joins, apply, unions and other set
                    // operations.
                    throw new NotSupportedException("The stand-in provider cannot translate " + e.GetType().Name);
            }
        }

        private string From(DbExpressionBinding binding) => From(binding.Expression, binding.VariableName);

        private string From(DbExpression relation, string variable)
        {
            var source = relation is DbScanExpression ? Table(relation) : "(" + Select(relation) + ")";
            return source + " AS " + Quote(variable);
        }

        /// <summary>
        /// A projection over a sort takes the sort's input under its own name and the sort's ORDER BY,
        /// so the order is not lost in a sub-select.
        /// </summary>
        private string FromSorted(DbExpressionBinding binding)
        {
            if (!(binding.Expression is DbSortExpression sort))
                return From(binding);
            _aliases[sort.Input.VariableName] = binding.VariableName;
            return From(sort.Input.Expression, binding.VariableName) + OrderBy(sort.SortOrder);
        }

        private string OrderBy(IList<DbSortClause> clauses) =>
            " ORDER BY " + string.Join(", ", clauses.Select(c => Scalar(c.Expression) + (c.Ascending ? " ASC" : " DESC")));

        private string Columns(DbExpression projection)
        {
            if (!(projection is DbNewInstanceExpression row) || !(row.ResultType.EdmType is RowType rowType))
                return Scalar(projection) + " AS " + Quote("X");
            return string.Join(", ", row.Arguments.Select((a, i) => Scalar(a) + " AS " + Quote(rowType.Properties[i].Name)));
        }

        private string Aggregate(DbAggregate aggregate)
        {
            var function = ((DbFunctionAggregate)aggregate).Function;
            var argument = aggregate.Arguments[0];
            var distinct = ((DbFunctionAggregate)aggregate).Distinct ? "DISTINCT " : string.Empty;
            switch (function.Name)
            {
                case "Count":
                    // count returns bigint, EF reads Count as int.
                    return "CAST(count(" + (argument is DbConstantExpression ? "*" : distinct + Scalar(argument)) + ") AS int4)";
                case "BigCount":
                    return "count(" + (argument is DbConstantExpression ? "*" : distinct + Scalar(argument)) + ")";
                case "Max":
                case "Min":
                    return function.Name.ToLowerInvariant() + "(" + distinct + Scalar(argument) + ")";
                default:
                    // Only Count, BigCount, Max and Min are translated in this stub;
                    // EntityFramework6.Npgsql also translates aggregates such as Sum and Avg.
                    throw new NotSupportedException("The stand-in provider has no aggregate " + function.Name);
            }
        }

        private string Scalar(DbExpression e)
        {
            switch (e)
            {
                case DbPropertyExpression property:
                    var instance = property.Instance as DbVariableReferenceExpression
                        ?? throw new NotSupportedException("The stand-in provider reads properties of query variables only");
                    return Variable(instance.VariableName) is string alias
                        ? Quote(alias) + "." + Quote(property.Property.Name)
                        : Quote(property.Property.Name);
                case DbVariableReferenceExpression variable:
                    // A row of single values (see the UNION ALL above).
                    return Quote(Variable(variable.VariableName)) + "." + Quote("X");
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbConstantExpression constant:
                    return AddParameter(constant.Value, constant.ResultType);
                case DbNullExpression nullValue:
                    return AddParameter(DBNull.Value, nullValue.ResultType);
                case DbComparisonExpression comparison:
                    return "(" + Scalar(comparison.Left) + Operator(comparison.ExpressionKind) + Scalar(comparison.Right) + ")";
                case DbAndExpression and:
                    return "(" + Scalar(and.Left) + " AND " + Scalar(and.Right) + ")";
                case DbOrExpression or:
                    return "(" + Scalar(or.Left) + " OR " + Scalar(or.Right) + ")";
                case DbNotExpression not:
                    return "(NOT " + Scalar(not.Argument) + ")";
                case DbIsNullExpression isNull:
                    return "(" + Scalar(isNull.Argument) + " IS NULL)";
                case DbCaseExpression caseExpression:
                    return "CASE" + string.Concat(caseExpression.When.Select((w, i) => " WHEN " + Scalar(w) + " THEN " + Scalar(caseExpression.Then[i])))
                        + " ELSE " + Scalar(caseExpression.Else) + " END";
                case DbIsEmptyExpression isEmpty:
                    return "(NOT EXISTS (" + Select(isEmpty.Argument) + "))";
                case DbElementExpression element:
                    return "(" + Select(element.Argument) + ")";
                default:
                    // Scalar nodes other than those above throw in this stub;
                    // EntityFramework6.Npgsql also translates arithmetic, LIKE, casts and
                    // canonical function calls.
                    throw new NotSupportedException("The stand-in provider cannot translate " + e.GetType().Name);
            }
        }

        private string Variable(string name)
        {
            while (_aliases.TryGetValue(name, out var alias))
            {
                if (alias == null || alias == name)
                    return alias;
                name = alias;
            }
            return name;
        }

        private static string Operator(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return " = ";
                case DbExpressionKind.NotEquals: return " <> ";
                case DbExpressionKind.LessThan: return " < ";
                case DbExpressionKind.LessThanOrEquals: return " <= ";
                case DbExpressionKind.GreaterThan: return " > ";
                case DbExpressionKind.GreaterThanOrEquals: return " >= ";
                default: throw new NotSupportedException("The stand-in provider has no operator " + kind);
            }
        }

        private string AddParameter(object value, TypeUsage type)
        {
            var name = "p" + _command.Parameters.Count;
            _command.Parameters.Add(new NpgsqlParameter(name, DbType(type)) { Value = value ?? DBNull.Value });
            return "@" + name;
        }

        internal static NpgsqlDbType DbType(TypeUsage type)
        {
            var primitive = type.EdmType as PrimitiveType
                ?? throw new NotSupportedException("The stand-in provider takes only primitive values");
            switch (primitive.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int32: return NpgsqlDbType.Integer;
                case PrimitiveTypeKind.Int64: return NpgsqlDbType.Bigint;
                case PrimitiveTypeKind.String: return NpgsqlDbType.Text;
                case PrimitiveTypeKind.DateTime: return NpgsqlDbType.Timestamp;
                case PrimitiveTypeKind.Binary: return NpgsqlDbType.Bytea;
                case PrimitiveTypeKind.Boolean: return NpgsqlDbType.Boolean;
                // Only six primitive kinds get a parameter type in this stub, unlike
                // EntityFramework6.Npgsql, which also takes kinds such as Decimal, Double, Guid
                // and Int16.
                default: throw new NotSupportedException("The stand-in provider has no parameter type for " + primitive.Name);
            }
        }
    }
}
