/*
 * Turns a specification report into either CSV text or a list of 5d specifications, one per table
 * that has columns. Both paths take column names from the first row that GetFirstRow finds, and
 * walk each table's nested groups depth-first before its ungrouped rows. The 5d path matches each
 * table to a profile dataset by caption to add group columns and sum and group flags. It prefixes
 * every row with its group values and ends it with the object UID. That UID lookup goes through
 * the static _library, which SpecificationReportToSpecifications5d sets on each call before any
 * row is built.
 */
namespace CadLib5dPlugin.Specifications;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Valbevel.Common5d.Norms.Specifications;
using Serilog;
using CADLibrary = CADLib.CADLibrary;
using Type = System.Type;

public class SpecificationReportConverter
{
    private const string CsvSeparator = ";";
    /// <summary>
    /// Joins a 5d row's cells into one Value string, in the same order as the columns built by
    /// Get5dColumns.
    /// </summary>
    private const string Separator5d = "¦";
    /// <summary>
    /// Splits an object handle from its element id in the key string built by PrimaryToGuid.
    /// </summary>
    private const char GuidSeparator = '#';
    /// <summary>
    /// Shared by all calls; CreateRow5d reads whatever library the latest
    /// SpecificationReportToSpecifications5d call stored here.
    /// </summary>
    private static CADLibrary _library;

    /// <summary>
    ///     Converts specification report to csv.
    /// </summary>
    /// <param name="spec">Specification report.</param>
    /// <returns>Csv string content with headers: Column_Name; Column_1; Column_2;...</returns>
    public static string SpecificationReportToCsv(SpecificationReport spec)
    {
        // A null report or a null table list gives null, not an empty string.
        if (spec?.Tables == null)
        {
            return null;
        }

        var sb = new StringBuilder();
        // Columns - csv headers.
        foreach (var table in spec.Tables)
        {
            // Every table writes its own header line, and tables are concatenated with nothing
            // between them.
            var columnNames = GetColumnNames(table);

            // A table whose first row has no fields writes nothing at all, not even a header.
            if (!columnNames.Any())
            {
                continue;
            }

            // Write headers
            sb.AppendLine(string.Join(CsvSeparator, columnNames));

            // Now write rows
            // Rows can be grouped.
            if (table.Groups?.Any() ?? false)
            {
                // Grouped rows come before the table's ungrouped rows; group captions and values
                // are not written, only each row's own fields.
                foreach (var group in table.Groups)
                {
                    AppendGroupCsv(ref sb, group);
                }
            }

            if (table.Rows?.Any() ?? false)
            {
                foreach (var row in table.Rows)
                {
                    AppendRowCsv(ref sb, row);
                }
            }
        }

        var csvString = sb.ToString();

        // Applies to the whole output, headers included: a caption such as "m²" becomes "m2".
        return csvString.Replace("²", "2").Replace("³", "3");
    }

    /// <summary>
    ///     Converts specification report to specification 5d.
    /// </summary>
    /// <param name="spec">Specification report.</param>
    /// <returns>Specification 5d.</returns>
    public static List<Valbevel.Common5d.Norms.Specifications.Specification> SpecificationReportToSpecifications5d(
        SpecificationReport spec,
        CADLibrary library)
    {
        if (spec?.Tables == null)
        {
            return null;
        }

        // Must be set before Get5dRows, because CreateRow5d resolves object UIDs through this
        // field.
        _library = library;
        var result = new List<Valbevel.Common5d.Norms.Specifications.Specification>();

        var datasets = spec.ProfileInfo?.DatasetProfile?.Datasets ?? new List<Dataset>();
        foreach (var table in spec.Tables)
        {
            // The match is case-insensitive. With no match, the table gets no group columns, no
            // sum or group flags, and no caption suffix in its name.
            var dataset = datasets.FirstOrDefault(d => string.Equals(d.Table.Caption, table.TableId, StringComparison.InvariantCultureIgnoreCase));

            // Example: DisplayName null, ProfileName "Pipes_for5d" and a matched caption "Main"
            // give "Pipes (Main)".
            var specificationName = spec.DisplayName ?? spec.ProfileName.Replace("_for5d", string.Empty);
            if (dataset?.Table != null)
            {
                specificationName += $" ({dataset.Table.Caption})";
            }

            var specification = new Valbevel.Common5d.Norms.Specifications.Specification
            {
                Name = specificationName,
            };

            // The order of these fields fixes the order of the group columns, and their count sets
            // how many empty values ungrouped rows get.
            var groupFields = dataset?.GetGroupFields();
            specification.Columns = Get5dColumns(table, dataset?.Table, groupFields);
            // Get5dColumns returns an empty list when the first row has no fields, so such tables
            // are left out of the result.
            if (!specification.Columns.Any())
            {
                continue;
            }

            specification.Rows = Get5dRows(table, groupFields);

            result.Add(specification);
        }

        return result;
    }

    public static bool IsValidSpecificationReport(SpecificationReport spec)
    {
        if (spec?.Tables == null)
        {
            return false;
        }

        return spec.Tables.Any(t => GetColumnCount(t) > 0);
    }

    /// <summary>
    /// Depth-first: all nested groups are written before this group's own rows.
    /// </summary>
    private static void AppendGroupCsv(ref StringBuilder sb, Group gr)
    {
        if (gr.Groups?.Any() ?? false)
        {
            foreach (var group in gr.Groups)
            {
                AppendGroupCsv(ref sb, group);
            }
        }

        if (gr.Rows?.Any() ?? false)
        {
            foreach (var row in gr.Rows)
            {
                AppendRowCsv(ref sb, row);
            }
        }
    }

    /// <summary>
    /// Flattens one group subtree into 5d rows. Each level appends its Value to groupFieldValues,
    /// and rowIndex numbers rows in the order they are produced.
    /// </summary>
    private static List<Valbevel.Common5d.Norms.Specifications.Row> CreateGroup5d(Group gr, IReadOnlyList<ProfileField> groupFields, ref List<string> groupFieldValues, ref int rowIndex)
    {
        var result = new List<Valbevel.Common5d.Norms.Specifications.Row>();

        if (groupFields != null && groupFields.Any())
        {
            var field = groupFields.FirstOrDefault(f => string.Equals(f.Caption, gr.Caption, StringComparison.InvariantCultureIgnoreCase));
            // A caption with no matching group field is only logged; the value is still appended
            // below.
            if (field == null)
            {
                Log.Error($"Something wrong in specification profiile: Group field {gr.Caption} not found");
            }

            // One value per nesting level, whatever the caption; values are collected only when
            // the profile defines group fields.
            groupFieldValues.Add(gr.Value);
        }

        if (gr.Groups?.Any() ?? false)
        {
            foreach (var group in gr.Groups)
            {
                // Each child gets its own copy so siblings do not see each other's values.
                // Example: group "X" with children "1" and "2" gives rows [X,1] and [X,2], not
                // [X,1,2] for the second child.
                var groups = new List<string>();
                groups.AddRange(groupFieldValues);

                result.AddRange(CreateGroup5d(group, groupFields, ref groups, ref rowIndex));
            }
        }

        if (gr.Rows?.Any() ?? false)
        {
            // A mismatch is only logged; the rows are still built with however many values were
            // collected.
            if (groupFields != null && groupFields.Count != groupFieldValues.Count)
            {
                Log.Error("Something wrong in specification profiile: Group fields count mismatch groups count.");
            }

            foreach (var row in gr.Rows)
            {
                // rowIndex is passed by ref, so numbering continues across sibling groups and into
                // the caller.
                result.Add(CreateRow5d(row, groupFieldValues, rowIndex++));
            }
        }

        return result;
    }

    private static void AppendRowCsv(ref StringBuilder sb, Row row)
    {
        if (row.Fields == null)
        {
            return;
        }

        // Values are wrapped in quotes; inner quotes are doubled.
        var values = row.Fields.Select(f => '"' + f.Value?.Replace("\"", "\"\"") + '"');

        // A row with an empty field list writes no line. A null field value becomes an empty
        // quoted cell.
        if (values.Any())
        {
            sb.AppendLine(string.Join(CsvSeparator, values));
        }
    }

    /// <summary>
    /// Builds the cells in column order: group values, then field values, then the resolved UID for
    /// the trailing Guid column.
    /// </summary>
    private static Valbevel.Common5d.Norms.Specifications.Row CreateRow5d(Row row, List<string> groupFieldValues, int rowIndex)
    {
        var values = new List<string>();

        if (groupFieldValues != null && groupFieldValues.Any())
        {
            values.AddRange(groupFieldValues);
        }

        // Only the first key's object handle is resolved to a UID; the element id after '#' and
        // any further keys after ',' are dropped. A handle that is not an integer makes int.Parse
        // throw.
        var ids = PrimaryToGuid(row.Primary);
        if (!string.IsNullOrEmpty(ids))
        {
            ids = _library.GetObjectUIDById(int.Parse(ids.Split(GuidSeparator, ',').First()));
        }

        values.AddRange(row.Fields.Select(f => f.Value));
        // Always appended, even when it is empty because the row has no keys, so the cell count
        // matches the columns.
        values.Add(ids);

        // Row numbers start at "0" and are not reset between groups.
        return new Valbevel.Common5d.Norms.Specifications.Row
        {
            Number = rowIndex.ToString(),
            Value = string.Join(Separator5d, values),
        };
    }

    private static string PrimaryToGuid(List<Key> primary)
    {
        if (primary == null)
        {
            return string.Empty;
        }

        // Example: keys (handle 15, element "3") and (handle 16, element "0") give "15#3,16"; the
        // element id is kept only when it parses as a positive integer.
        var ids = primary.Select(k => k.ObjectHandle + (int.TryParse(k.ElementId, out var val) && val > 0 ? $"{GuidSeparator}{k.ElementId}" : string.Empty));

        return string.Join(",", ids);
    }

    /// <summary>
    /// Used only by IsValidSpecificationReport; counts the fields of the first row found
    /// depth-first.
    /// </summary>
    private static int GetColumnCount(Table table)
    {
        var firstRow = GetFirstRow(table);

        return firstRow?.Fields == null ? 0 : firstRow.Fields.Count;
    }

    private static List<string> GetColumnNames(Table table)
    {
        var firstRow = GetFirstRow(table);

        return firstRow?.Fields == null
            ? new List<string>()
            : firstRow.Fields.Select(f => '\"' + f.Caption?.Replace("\"", "\"\"") + '\"').ToList();
    }

    private static List<Valbevel.Common5d.Norms.Specifications.Column> Get5dColumns(Table table, ProfileTable profileTable, IReadOnlyList<ProfileField> groupFields)
    {
        var columns = new List<Valbevel.Common5d.Norms.Specifications.Column>();
        // Get columns
        var fields = GetFirstRow(table)?.Fields;
        if (fields == null || !fields.Any())
        {
            return columns;
        }

        var groupIndex = 0;
        var columnIndex = 0;
        // Group columns come first and are hidden, with Group numbered 1..n in GetGroupFields
        // order.
        if (groupFields != null && groupFields.Any())
        {
            foreach (var gr in groupFields)
            {
                columns.Add(new Valbevel.Common5d.Norms.Specifications.Column
                {
                    Number = (++columnIndex).ToString(),
                    Name = gr.Caption,
                    Type = "Text",
                    Unit = string.Empty,
                    Width = "100",
                    Group = (++groupIndex).ToString(),
                    Hidden = "1",
                    Header = "1",
                });
            }
        }

        var profileFields = profileTable?.Fields;
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            var name = field.Caption;
            // Unit and type both come from the caption text through UnitUtils; the Width is left
            // empty.
            var unit = UnitUtils.GetUnitsFromName(field.Caption);
            var type = UnitUtils.ConvertStringToUnitType(unit);

            var column = new Valbevel.Common5d.Norms.Specifications.Column
            {
                Number = (++columnIndex).ToString(),
                Name = name,
                Type = type,
                Unit = unit,
                Width = string.Empty,
            };

            // A case-insensitive caption match against the dataset's profile fields; with no
            // match, the column has no sum or group flag.
            var profileField = profileFields != null ? profileFields.FirstOrDefault(f => string.Equals(f.Caption, field.Caption, StringComparison.InvariantCultureIgnoreCase)) : null;

            if (profileField != null)
            {
                if (profileField.IsSum)
                {
                    column.Sum = "1";
                }

                if (profileField.IsGroup)
                {
                    // Continues after the group columns. Example: with 2 group fields, the first
                    // IsGroup field gets Group "3".
                    column.Group = (++groupIndex).ToString();
                }
            }

            columns.Add(column);
        }

        // The last column receives the UID that CreateRow5d appends to every row.
        columns.Add(new Valbevel.Common5d.Norms.Specifications.Column
        {
            Number = (++columnIndex).ToString(),
            Name = "Guid",
            Type = "Guid",
            Width = "100",
        });

        return columns;
    }

    private static List<Valbevel.Common5d.Norms.Specifications.Row> Get5dRows(Table table, IReadOnlyList<ProfileField> groupFields)
    {
        var rows = new List<Valbevel.Common5d.Norms.Specifications.Row>();

        // Shared by grouped and ungrouped rows, so numbering runs 0..n-1 across the whole table.
        var rowIndex = 0;

        // Rows - detailed info for each specification row (grouped or not) with occurence index
        // Row can contain complex values or element id list.
        // Rows can be grouped.
        if (table.Groups?.Any() ?? false)
        {
            foreach (var group in table.Groups)
            {
                // Each top-level group starts with an empty value list.
                var groups = new List<string>();

                rows.AddRange(CreateGroup5d(group, groupFields, ref groups, ref rowIndex));
            }
        }

        if (table.Rows?.Any() ?? false)
        {
            foreach (var row in table.Rows)
            {
                // Ungrouped rows follow grouped ones and continue the same numbering, with empty
                // group values, so their cells stay under their own columns.
                rows.Add(CreateRow5d(row, Enumerable.Repeat(string.Empty, groupFields?.Count ?? 0).ToList(), rowIndex++));
            }
        }

        return rows;
    }

    /// <summary>
    /// Returns the table's own first row if it has one. Otherwise it descends into the first group
    /// only, so rows in later groups are never found when that group is empty.
    /// </summary>
    private static Row GetFirstRow(Table table)
    {
        var firstRow = table.Rows?.FirstOrDefault();
        if (firstRow != null)
        {
            return firstRow;
        }

        var firstGroup = table.Groups?.FirstOrDefault();

        return firstGroup != null ? GetFirstRow(firstGroup) : default(Row);
    }

    /// <summary>
    /// Same search within a group: its own first row, otherwise the first subgroup, and null when
    /// both are missing.
    /// </summary>
    private static Row GetFirstRow(Group gr)
    {
        var firstRow = gr.Rows?.FirstOrDefault();
        if (firstRow != null)
        {
            return firstRow;
        }

        var firstGroup = gr.Groups?.FirstOrDefault();

        return firstGroup != null ? GetFirstRow(firstGroup) : default;
    }
}
