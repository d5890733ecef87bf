/*
 * Defines the work-schedule columns that can be filled from estimate data, and reads their values
 * out of a tree of norm proxies. A fixed list of twelve indicators and an alias table are matched
 * by name, display name or alias, ignoring case. BuildAvailable extends that list with every
 * distinct user-parameter name found in the tree. Value lookups walk each proxy and its children
 * depth-first and take numbers or texts from norm members and from user parameters whose names
 * match the requested indicator. Numbers are summed across sources and texts are deduplicated. The
 * diagnostic methods report each source with its raw value and parse status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadLib5dPlugin.Works;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Norms.Proxy;

namespace CadLib5dPlugin.WorkSchedule
{
    /// <summary>
    /// Instances are immutable; the private constructor is called only by the fixed list and by
    /// BuildAvailable.
    /// </summary>
    internal sealed class WorkScheduleCostIndicator
    {
        /// <summary>
        /// Twelve built-in indicators in display order: nine numeric cost and labour columns and
        /// three text columns for estimate lines, codes and norms. Find searches only this list, so
        /// indicators added by BuildAvailable are never returned by it.
        /// </summary>
        public static IReadOnlyList<WorkScheduleCostIndicator> All { get; } = new List<WorkScheduleCostIndicator>
        {
            new WorkScheduleCostIndicator("Fullcost", "Полная стоимость", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("Salary", "Заработная плата", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("MachinistSalary", "Заработная плата машинистов", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("Machines", "Эксплуатация машин", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("Materials", "Материалы", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("Labor", "Трудозатраты", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("PNR", "ПНР", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("PNRLabor", "Трудозатраты ПНР", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("Other", "Прочее (НР/СП и др.)", WorkScheduleColumnType.Number),
            new WorkScheduleCostIndicator("EstimateLines", "Позиция сметы", WorkScheduleColumnType.Text),
            new WorkScheduleCostIndicator("EstimateCodes", "Шифры сметных норм", WorkScheduleColumnType.Text),
            new WorkScheduleCostIndicator("EstimateNorms", "Расшифровка сметных норм и ресурсов", WorkScheduleColumnType.Text)
        };

        /// <summary>
        /// Extra spellings keyed by indicator Name, ignoring case; only six indicators have
        /// aliases. Find, IsAlias, MatchesIndicatorName and the known-name set in BuildAvailable
        /// all consult this table.
        /// </summary>
        private static readonly Dictionary<string, string[]> Aliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Fullcost", new[] { "ПЗ", "Прямые затраты", "DirectCost", "DirectCosts" } },
            { "Salary", new[] { "ЗП", "ОЗП", "Зарплата", "MainSalary" } },
            { "MachinistSalary", new[] { "ЗПМ", "Зарплата машинистов" } },
            { "Machines", new[] { "ЭМ", "Эксплуатация машин" } },
            { "Materials", new[] { "МР", "Мат", "Материалы" } },
            { "Labor", new[] { "ТЗ", "Трудозатраты" } }
        };

        private WorkScheduleCostIndicator(string name, string displayName, WorkScheduleColumnType type)
        {
            Name = name;
            DisplayName = displayName;
            Type = type;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public WorkScheduleColumnType Type { get; }

        /// <summary>
        /// Returns the first built-in indicator whose Name, DisplayName or alias equals name
        /// ignoring case, or null; e.g. "directcost" returns the Fullcost indicator.
        /// MatchesIndicatorName and GetNumericDiagnostics treat null as a name outside the built-in
        /// list.
        /// </summary>
        public static WorkScheduleCostIndicator Find(string name)
        {
            return All.FirstOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.DisplayName, name, StringComparison.OrdinalIgnoreCase) ||
                (Aliases.TryGetValue(item.Name, out var aliases) &&
                 aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Returns the built-in list followed by one extra indicator for each distinct
        /// user-parameter name in the given proxy trees; a null proxies sequence gives just the
        /// built-in list.
        /// </summary>
        public static IReadOnlyList<WorkScheduleCostIndicator> BuildAvailable(IEnumerable<NormsElementProxy> proxies)
        {
            var result = All.ToList();
            // Holds every built-in Name, DisplayName and alias, so a user parameter spelt like a
            // built-in indicator (for example "ЗП") adds no second column.
            var known = new HashSet<string>(result.SelectMany(item =>
            {
                var names = new List<string> { item.Name, item.DisplayName };
                if (Aliases.TryGetValue(item.Name, out var aliases))
                    names.AddRange(aliases);
                return names;
            }), StringComparer.OrdinalIgnoreCase);

            // Null proxies are skipped, and each remaining tree is walked in full, including child
            // proxies.
            foreach (var parameter in (proxies ?? Enumerable.Empty<NormsElementProxy>())
                                      .Where(proxy => proxy != null)
                                      .SelectMany(GetAllUserParameters))
            {
                // Blank names are skipped, and because each new name is added to known, only the
                // first parameter with a given name decides the column.
                if (string.IsNullOrWhiteSpace(parameter.Name) || known.Contains(parameter.Name))
                    continue;

                // The type comes from that first value only: "12,5" makes the column Number, while
                // "abc" or an empty value makes it Text, even if later parameters with the same
                // name hold numbers.
                var type = TryParse(parameter.Value, out _)
                    ? WorkScheduleColumnType.Number
                    : WorkScheduleColumnType.Text;
                result.Add(new WorkScheduleCostIndicator(parameter.Name, parameter.Name, type));
                known.Add(parameter.Name);
            }

            return result;
        }

        /// <summary>
        /// Lazily yields a proxy's own user parameters, then those of each child subtree in order
        /// (depth-first, parent first); null collections count as empty. This order fixes the
        /// parameter indexes used in diagnostic names.
        /// </summary>
        private static IEnumerable<Parameter> GetAllUserParameters(NormsElementProxy proxy)
        {
            if (proxy == null)
                yield break;

            foreach (var parameter in proxy.UserParameters ?? Enumerable.Empty<Parameter>())
                yield return parameter;

            foreach (var child in proxy.Children ?? Enumerable.Empty<NormsElementProxy>())
            {
                foreach (var parameter in GetAllUserParameters(child))
                    yield return parameter;
            }
        }

        /// <summary>
        /// These expose the private traversals, so diagnostics code sees the same norms and
        /// parameters, in the same order, that the value lookups use.
        /// </summary>
        internal static IEnumerable<Norm> GetNormsForDiagnostics(NormsElementProxy proxy)
        {
            return EnumerateAllNorms(proxy);
        }

        internal static IEnumerable<Parameter> GetUserParametersForDiagnostics(NormsElementProxy proxy)
        {
            return GetAllUserParameters(proxy);
        }

        /// <summary>
        /// Sums the indicator's value over every norm in the subtree and every user parameter whose
        /// name matches it, and returns true if at least one source parsed. Example: norms with
        /// CostSalary "100" and "50,5" plus a parameter "ЗП" = "10" give 160.5 for "Salary". Blank
        /// or unparseable sources are skipped without failing the call; if none is left, value
        /// stays 0 and the result is false.
        /// </summary>
        public static bool TryGetNumericValue(NormsElementProxy proxy, string name, out double value)
        {
            value = 0;
            if (proxy == null || string.IsNullOrWhiteSpace(name))
                return false;

            var found = false;
            foreach (var norm in EnumerateAllNorms(proxy))
            {
                if (TryGetNormNumericValue(norm, name, out var normValue))
                {
                    value += normValue;
                    found = true;
                }
            }

            // Parameter values are added to the norm total rather than replacing it.
            foreach (var parameter in GetAllUserParameters(proxy))
            {
                if (MatchesIndicatorName(parameter.Name, name) && TryParse(parameter.Value, out var parameterValue))
                {
                    value += parameterValue;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Uses the same depth-first, parent-first order as GetAllUserParameters: the proxy's own
        /// norms come before those of its children.
        /// </summary>
        private static IEnumerable<Norm> EnumerateAllNorms(NormsElementProxy proxy)
        {
            if (proxy == null)
                yield break;

            foreach (var norm in proxy.Norms ?? Enumerable.Empty<Norm>())
                yield return norm;

            foreach (var child in proxy.Children ?? Enumerable.Empty<NormsElementProxy>())
            {
                foreach (var norm in EnumerateAllNorms(child))
                    yield return norm;
            }
        }

        /// <summary>
        /// Reports each norm and user-parameter source for an indicator, with its raw text and
        /// parse result. The entries with Status "parsed" are exactly the values TryGetNumericValue
        /// adds, in the same order.
        /// </summary>
        internal static IReadOnlyList<WorkScheduleCostValueDiagnostic> GetNumericDiagnostics(NormsElementProxy proxy, string name)
        {
            var result = new List<WorkScheduleCostValueDiagnostic>();
            if (proxy == null || string.IsNullOrWhiteSpace(name))
                return result;

            // True only for built-in numeric indicators. Custom parameter names and text
            // indicators get no "not-found" rows, so norms without a value are left out of their
            // report.
            var isNumericIndicator = Find(name)?.Type == WorkScheduleColumnType.Number;
            var normIndex = 0;
            foreach (var norm in EnumerateAllNorms(proxy))
            {
                // Counted before the check, so Norm[n] is the norm's 1-based position in the
                // traversal even when earlier norms produced no entry.
                normIndex++;
                if (TryGetNormNumericRawValue(norm, name, out var raw, out var memberName))
                {
                    var parsed = TryParse(raw, out var numericValue);
                    result.Add(new WorkScheduleCostValueDiagnostic
                    {
                        IndicatorName = name,
                        SourceKind = "Norm",
                        SourceName = FormatNormDiagnosticName(norm, normIndex),
                        SourceMember = memberName,
                        RawValue = raw,
                        HasNumericValue = parsed,
                        NumericValue = parsed ? numericValue : 0,
                        Status = parsed ? "parsed" : "parse-failed"
                    });
                }
                else if (isNumericIndicator)
                {
                    // Numeric indicators with no norm member mapping, such as PNR or Other, land
                    // here for every norm; SourceMember then holds the requested name.
                    result.Add(new WorkScheduleCostValueDiagnostic
                    {
                        IndicatorName = name,
                        SourceKind = "Norm",
                        SourceName = FormatNormDiagnosticName(norm, normIndex),
                        SourceMember = name,
                        RawValue = null,
                        HasNumericValue = false,
                        NumericValue = 0,
                        Status = "not-found"
                    });
                }
            }

            var parameterIndex = 0;
            // Parameter rows follow all norm rows, matching the order in which TryGetNumericValue
            // sums them.
            foreach (var parameter in GetAllUserParameters(proxy))
            {
                // Every parameter is counted, matching or not, so UserParameter[n] is the
                // parameter's position in the full traversal.
                parameterIndex++;
                if (!MatchesIndicatorName(parameter.Name, name))
                    continue;

                var parsed = TryParse(parameter.Value, out var value);
                result.Add(new WorkScheduleCostValueDiagnostic
                {
                    IndicatorName = name,
                    SourceKind = "UserParameter",
                    SourceName = FormatParameterDiagnosticName(parameter, parameterIndex),
                    SourceMember = parameter.Name,
                    RawValue = parameter.Value,
                    HasNumericValue = parsed,
                    NumericValue = parsed ? value : 0,
                    Status = parsed ? "parsed" : "parse-failed"
                });
            }

            return result;
        }

        /// <summary>
        /// Lists every text that a norm or matching user parameter supplies for the indicator,
        /// without deduplication and including blank ones marked "empty", which GetTextValues
        /// drops. Passing false for includeNormTextValues limits the list to user parameters.
        /// </summary>
        internal static IReadOnlyList<WorkScheduleCostValueDiagnostic> GetTextDiagnostics(
            NormsElementProxy proxy,
            string name,
            bool includeNormTextValues = true)
        {
            var result = new List<WorkScheduleCostValueDiagnostic>();
            if (proxy == null || string.IsNullOrWhiteSpace(name))
                return result;

            if (includeNormTextValues)
            {
                var normIndex = 0;
                foreach (var norm in EnumerateAllNorms(proxy))
                {
                    normIndex++;
                    // For EstimateNorms this yields one entry for the norm itself and one per
                    // resource, all sharing the norm's SourceName.
                    foreach (var text in GetNormTextValues(norm, name))
                    {
                        result.Add(new WorkScheduleCostValueDiagnostic
                        {
                            IndicatorName = name,
                            SourceKind = "Norm",
                            SourceName = FormatNormDiagnosticName(norm, normIndex),
                            SourceMember = name,
                            RawValue = text,
                            TextValue = text,
                            HasTextValue = !string.IsNullOrWhiteSpace(text),
                            Status = string.IsNullOrWhiteSpace(text) ? "empty" : "found"
                        });
                    }
                }
            }

            var parameterIndex = 0;
            foreach (var parameter in GetAllUserParameters(proxy))
            {
                parameterIndex++;
                if (!MatchesIndicatorName(parameter.Name, name))
                    continue;

                result.Add(new WorkScheduleCostValueDiagnostic
                {
                    IndicatorName = name,
                    SourceKind = "UserParameter",
                    SourceName = FormatParameterDiagnosticName(parameter, parameterIndex),
                    SourceMember = parameter.Name,
                    RawValue = parameter.Value,
                    TextValue = parameter.Value,
                    HasTextValue = !string.IsNullOrWhiteSpace(parameter.Value),
                    Status = string.IsNullOrWhiteSpace(parameter.Value) ? "empty" : "found"
                });
            }

            return result;
        }

        /// <summary>
        /// Lazily yields the distinct non-blank texts for the indicator: norm texts first, then
        /// matching user parameters. Comparison ignores case and the first spelling wins, so "A-1"
        /// from a norm hides a later parameter value "a-1".
        /// </summary>
        public static IEnumerable<string> GetTextValues(NormsElementProxy proxy, string name, bool includeNormTextValues = true)
        {
            if (proxy == null || string.IsNullOrWhiteSpace(name))
                yield break;

            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (includeNormTextValues)
            {
                foreach (var norm in EnumerateAllNorms(proxy))
                {
                    foreach (var text in GetNormTextValues(norm, name))
                    {
                        if (!string.IsNullOrWhiteSpace(text) && values.Add(text))
                            yield return text;
                    }
                }
            }

            foreach (var parameter in GetAllUserParameters(proxy))
            {
                if (MatchesIndicatorName(parameter.Name, name) && !string.IsNullOrWhiteSpace(parameter.Value) && values.Add(parameter.Value))
                    yield return parameter.Value;
            }
        }

        /// <summary>
        /// Wraps the raw lookup with TryParse; a blank or unparseable member gives false and 0.
        /// </summary>
        private static bool TryGetNormNumericValue(Norm norm, string name, out double value)
        {
            value = 0;
            if (!TryGetNormNumericRawValue(norm, name, out var raw, out _))
                return false;

            return TryParse(raw, out value);
        }

        /// <summary>
        /// Maps a built-in numeric indicator, named by Name, DisplayName or one of its own aliases,
        /// to the norm member that holds its value. Any other name, including PNR, PNRLabor, Other
        /// and custom parameters, leaves raw null and returns false. sourceMember names the member
        /// that was read, so diagnostics can show it.
        /// </summary>
        private static bool TryGetNormNumericRawValue(Norm norm, string name, out string raw, out string sourceMember)
        {
            raw = null;
            sourceMember = null;

            // Tries CostTotal and TotalCost by member name through ReflectionHelper, then the
            // CostDirect property, and keeps the first non-blank value; e.g. a blank CostTotal and
            // TotalCost "500" give raw "500" with sourceMember "TotalCost".
            if (Matches(name, "Fullcost", "Полная стоимость") || IsAlias(name, "Fullcost"))
                raw = FirstNotEmptyWithSource(out sourceMember,
                    Tuple.Create("CostTotal", ReflectionHelper.GetMemberValue(norm, "CostTotal")?.ToString()),
                    Tuple.Create("TotalCost", ReflectionHelper.GetMemberValue(norm, "TotalCost")?.ToString()),
                    Tuple.Create("CostDirect", norm.CostDirect));
            else if (Matches(name, "Salary", "Заработная плата") || IsAlias(name, "Salary"))
            {
                raw = norm.CostSalary;
                sourceMember = nameof(Norm.CostSalary);
            }
            else if (Matches(name, "MachinistSalary", "Заработная плата машинистов") || IsAlias(name, "MachinistSalary"))
            {
                raw = norm.CostMachinist;
                sourceMember = nameof(Norm.CostMachinist);
            }
            else if (Matches(name, "Machines", "Эксплуатация машин") || IsAlias(name, "Machines"))
            {
                raw = norm.CostMachine;
                sourceMember = nameof(Norm.CostMachine);
            }
            else if (Matches(name, "Materials", "Материалы") || IsAlias(name, "Materials"))
            {
                raw = norm.CostMaterial;
                sourceMember = nameof(Norm.CostMaterial);
            }
            else if (Matches(name, "Labor", "Трудозатраты") || IsAlias(name, "Labor"))
                raw = FirstNotEmptyWithSource(out sourceMember,
                    Tuple.Create("Labor", ReflectionHelper.GetMemberValue(norm, "Labor")?.ToString()),
                    Tuple.Create("LaborMain", ReflectionHelper.GetMemberValue(norm, "LaborMain")?.ToString()),
                    Tuple.Create("Work", ReflectionHelper.GetMemberValue(norm, "Work")?.ToString()));

            // A branch may set sourceMember while the member is blank; the false result tells
            // callers to ignore both.
            return !string.IsNullOrWhiteSpace(raw);
        }

        /// <summary>
        /// Checks name only against the aliases of the one indicator given, unlike Find, which
        /// tries every indicator.
        /// </summary>
        private static bool IsAlias(string name, string indicatorName)
        {
            return Aliases.TryGetValue(indicatorName, out var aliases) &&
                   aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Text indicators match only by Name or DisplayName, and other names yield nothing.
        /// Yielded values can be null or empty; callers filter them or report them.
        /// </summary>
        private static IEnumerable<string> GetNormTextValues(Norm norm, string name)
        {
            // Uses the norm's Number and falls back to Code when Number is blank;
            // FormatNormDiagnosticName prefers Code instead.
            if (Matches(name, "EstimateLines", "Позиция сметы"))
                yield return FirstNotEmpty(norm.Number, norm.Code);
            else if (Matches(name, "EstimateCodes", "Шифры сметных норм"))
                yield return norm.Code;
            else if (Matches(name, "EstimateNorms", "Расшифровка сметных норм и ресурсов"))
            {
                // Joins the non-blank parts with a space, so a norm with only a name yields just
                // the name and one with neither yields an empty string.
                yield return string.Join(" ", new[] { norm.Code, norm.Name }.Where(item => !string.IsNullOrWhiteSpace(item)));

                foreach (var resource in norm.Resources ?? Enumerable.Empty<Resource>())
                {
                    yield return string.Join(" ", new[] { resource.Code, resource.Name }.Where(item => !string.IsNullOrWhiteSpace(item)));
                }
            }
        }

        /// <summary>
        /// Case-insensitive equality against any of the given names.
        /// </summary>
        private static bool Matches(string value, params string[] aliases)
        {
            return aliases.Any(alias => string.Equals(value, alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A user parameter matches if its name equals the requested name, or if both names refer
        /// to the same built-in indicator by Name, DisplayName or alias; e.g. a request for "ПЗ"
        /// matches a parameter called "DirectCost". Names outside the built-in list match only
        /// themselves.
        /// </summary>
        private static bool MatchesIndicatorName(string value, string requestedName)
        {
            if (Matches(value, requestedName))
                return true;

            var indicator = Find(requestedName);
            if (indicator == null)
                return false;

            if (Matches(value, indicator.Name, indicator.DisplayName))
                return true;

            if (Aliases.TryGetValue(indicator.Name, out var aliases) &&
                aliases.Any(a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when every value is blank or no values are given.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Null tuples and blank values are skipped; source is the label of the first tuple with a
        /// value, or null alongside a null result.
        /// </summary>
        private static string FirstNotEmptyWithSource(out string source, params Tuple<string, string>[] values)
        {
            foreach (var tuple in values ?? Array.Empty<Tuple<string, string>>())
            {
                if (!string.IsNullOrWhiteSpace(tuple?.Item2))
                {
                    source = tuple.Item1;
                    return tuple.Item2;
                }
            }

            source = null;
            return null;
        }

        /// <summary>
        /// Builds labels like "Norm[3] A1 Excavation" from the 1-based index, the code (or the
        /// number when the code is blank) and the name; with none of these it is just "Norm[3]".
        /// The invariant culture keeps the index digits the same on every locale.
        /// </summary>
        private static string FormatNormDiagnosticName(Norm norm, int index)
        {
            var code = FirstNotEmpty(norm?.Code, norm?.Number);
            var title = string.Join(" ", new[] { code, norm?.Name }.Where(item => !string.IsNullOrWhiteSpace(item)));
            return string.IsNullOrWhiteSpace(title)
                ? "Norm[" + index.ToString(CultureInfo.InvariantCulture) + "]"
                : "Norm[" + index.ToString(CultureInfo.InvariantCulture) + "] " + title;
        }

        /// <summary>
        /// Follows the same pattern for parameters, e.g. "UserParameter[2] Height".
        /// </summary>
        private static string FormatParameterDiagnosticName(Parameter parameter, int index)
        {
            var name = parameter?.Name;
            return string.IsNullOrWhiteSpace(name)
                ? "UserParameter[" + index.ToString(CultureInfo.InvariantCulture) + "]"
                : "UserParameter[" + index.ToString(CultureInfo.InvariantCulture) + "] " + name;
        }

        /// <summary>
        /// Tries invariant culture first, then with commas turned into points, then the current
        /// culture. Example: "1234.5" passes the first try and "12,5" the second as 12.5; a comma
        /// is a decimal separator, so "1,234" gives 1.234. Blank input returns false with 0.
        /// </summary>
        private static bool TryParse(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // AllowThousands is left out so that an invariant parse cannot read "1,234" as 1234;
            // the comma then reaches the next step as a decimal separator.
            if (double.TryParse(raw, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                      NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                      NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            // Every comma is turned into a point, so "1.234,5" becomes "1.234.5", fails here and
            // falls through to the last step.
            if (double.TryParse(raw.Replace(',', '.'), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                                       NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                                       NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            // The last resort uses the current culture's separators, so the same text can parse
            // differently under different regional settings; e.g. "1.234,5" gives 1234.5 only
            // where the culture groups with points and uses a comma for decimals.
            return double.TryParse(raw, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                                        NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.CurrentCulture, out value);
        }
    }
}
