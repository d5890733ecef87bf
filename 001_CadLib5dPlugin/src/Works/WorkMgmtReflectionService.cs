/*
 * Reaches into the host's work-schedule (Gantt) UI by reflection to read works, list and edit
 * custom attribute columns, and write or clear values of those columns for single works. The
 * constructor resolves, once, a context of control, Gantt chart, view, model and project from the
 * main form, and caches every model overload named UpdateCustomValue; later calls reuse these
 * objects, while refreshing resolves the live control again. Works are read from the project and
 * model collections first and then from the view's table rows, and the two lists are merged so
 * that row data only fills gaps. Durations come from a candidate-scoring step that prefers
 * specific day members over a generic Duration member, with the plan duration standing in for a
 * missing actual one. Adding, updating and deleting a column each end with Refresh; writing a
 * value does not.
 */
using CSProject3D;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CadLib5dPlugin.WorkSchedule;
using CadLib5dPlugin.Settings;
using Valbevel.Common.Interfaces;
using Valbevel.CommonUI.Progress;
using Serilog;

namespace CadLib5dPlugin.Works
{
    /// <summary>
    /// An instance is bound to one main form and to the view, model and project found when it was
    /// built; the readonly context fields keep pointing at those objects for the instance's whole
    /// life.
    /// </summary>
    internal sealed class WorkMgmtReflectionService
    {
        /// <summary>
        /// Text of the exception the constructor throws when no work view or model can be resolved;
        /// as an internal constant it is visible to the rest of the assembly.
        /// </summary>
        internal const string ViewUnavailableMessage = "Передача невозможна, так как не включен просмотр работ";

        private readonly MainForm _mainForm;
        /// <summary>
        /// _workMgmtControl and _ganttChart may be null. _view, _model and _project are never null
        /// once construction succeeds, and the refresh path prefers freshly resolved controls over
        /// these cached ones.
        /// </summary>
        private readonly object _workMgmtControl;
        private readonly object _ganttChart;
        private readonly object _view;
        private readonly object _model;
        private readonly object _project;
        /// <summary>
        /// Every model method named UpdateCustomValue, whatever its parameters; value writes and
        /// clears try them in the order reflection returned them and keep the first that accepts
        /// the built arguments. Never empty after construction.
        /// </summary>
        private readonly List<MethodInfo> _updateCustomValueMethods;

        /// <summary>
        /// Used for member lookups on the reflected objects, so private instance methods,
        /// properties and fields are reachable as well as public ones.
        /// </summary>
        private static readonly BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Member names probed on the project and on the model for work collections, in this order;
        /// the same list drives both the progress total and the scan itself.
        /// </summary>
        private static readonly string[] WorkCollectionAliases =
        {
            "Works", "WorkItems", "Items", "Rows", "Tasks", "mWorks", "mItems"
        };

        public WorkMgmtReflectionService(MainForm mainForm)
        {
            // Order matters: the view check runs first, then work data is loaded when neither
            // mWorkMgmtModel nor the adapter's WorkModel is set, and only then is the context
            // resolved, reading those same members. Each missing piece ends construction with
            // InvalidOperationException.
            _mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));

            if (!IsWorkScheduleViewEnabled(_mainForm))
            {
                throw new InvalidOperationException(ViewUnavailableMessage);
            }

            EnsureWorkDataLoaded(_mainForm);

            var context = ResolveWorkMgmtContext(_mainForm);
            _workMgmtControl = context.WorkMgmtControl;
            _ganttChart = context.GanttChart;
            _view = context.View;
            _model = context.Model;
            _project = context.Project;
            if (_view == null || _model == null || _project == null)
            {
                throw new InvalidOperationException("Не удалось получить штатный график работ CADLib.");
            }

            // Overloads are gathered once here; a model without any UpdateCustomValue method
            // cannot store values, so construction fails at this point instead of on the first
            // write.
            _updateCustomValueMethods = _model.GetType().GetMethods(InstanceMembers)
                .Where(method => method.Name == "UpdateCustomValue")
                .ToList();
            if (!_updateCustomValueMethods.Any())
            {
                throw new InvalidOperationException("CADLib не отдала метод UpdateCustomValue для записи значений в график работ.");
            }
        }

        /// <summary>
        /// Builds a full context just to test it. Only the view and the model must be found; the
        /// project is not checked here, so a true result does not by itself mean the constructor
        /// will succeed.
        /// </summary>
        internal static bool IsWorkScheduleViewEnabled(object mainForm)
        {
            if (mainForm == null)
            {
                return false;
            }

            var context = ResolveWorkMgmtContext(mainForm);
            return context.View != null && context.Model != null;
        }

        /// <summary>
        /// Name of the resolved project, falling back to the name of the view's current item and
        /// then to the project's ToString text; null when all of these are blank.
        /// </summary>
        public string ProjectCaption => GetProjectCaption(_project, _view);

        public List<WorkScheduleColumnInfo> GetColumns()
        {
            // Custom attributes are indexed by Uid, case-insensitively, keeping the first
            // attribute per Uid; attributes without a Uid are left out of this map and so never
            // enrich a column.
            var customAttributes = GetCustomAttributes()
                .Where(attribute => !string.IsNullOrWhiteSpace(attribute.Uid))
                .GroupBy(attribute => attribute.Uid, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var result = new List<WorkScheduleColumnInfo>();
            // Walks the view's own Columns in order; a column needs both a name member and an
            // identity member, otherwise it is skipped.
            foreach (var column in ReflectionHelper.AsEnumerable(ReflectionHelper.GetMemberValue(_view, "Columns")))
            {
                var name = ReflectionHelper.GetStringMember(column, ReflectionConstants.NameAliases);
                var uid = ReflectionHelper.GetStringMember(column, ReflectionConstants.IdentityAliases);
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(uid))
                {
                    continue;
                }

                // A Uid ending in __SYSTEM marks a built-in column: it is never matched to a
                // custom attribute, so caption, SysName and Uid come straight from the column,
                // e.g. uid Foo__SYSTEM gives SysName Foo__SYSTEM and IsSystem true.
                var isSystem = uid.EndsWith("__SYSTEM", StringComparison.OrdinalIgnoreCase);
                CustomAttributeInfo attributeInfo = isSystem ? null : customAttributes.TryGetValue(uid, out var found) ? found : null;
                // The attribute's type wins over the column's own data type. A null type, which
                // ParseColumnType returns for blank and date types, drops the column from the
                // result.
                var type = attributeInfo?.Type ?? GetColumnType(column);
                if (!type.HasValue)
                {
                    continue;
                }

                // IsManaged is true only for attributes whose SysName starts with 5D_Smeta_,
                // compared case-insensitively; system columns and columns without a matching
                // attribute are never managed.
                result.Add(new WorkScheduleColumnInfo
                {
                    Caption = attributeInfo?.Caption ?? name,
                    SysName = attributeInfo?.SysName ?? uid,
                    Uid = attributeInfo?.Uid ?? uid,
                    Type = type.Value,
                    IsSystem = isSystem,
                    IsManaged = attributeInfo?.SysName != null && attributeInfo.SysName.StartsWith("5D_Smeta_", StringComparison.OrdinalIgnoreCase),
                    Attribute = attributeInfo?.Attribute
                });
            }

            // Columns sharing a SysName collapse to the first one in view order, compared
            // case-insensitively.
            return result
                .GroupBy(column => column.SysName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Lists every typed custom attribute straight from GetCustomAttributes, regardless of
        /// which columns the view currently shows; attributes with a null type, date types
        /// included, are left out, and none is marked as system.
        /// </summary>
        public List<WorkScheduleColumnInfo> GetCustomColumns()
        {
            return GetCustomAttributes()
                .Where(attribute => attribute.Type.HasValue)
                .Select(attribute => new WorkScheduleColumnInfo
                {
                    Caption = attribute.Caption,
                    SysName = attribute.SysName,
                    Uid = attribute.Uid,
                    Type = attribute.Type.Value,
                    IsSystem = false,
                    IsManaged = !string.IsNullOrWhiteSpace(attribute.SysName) && attribute.SysName.StartsWith("5D_Smeta_", StringComparison.OrdinalIgnoreCase),
                    Attribute = attribute.Attribute
                })
                .ToList();
        }

        public void AddCustomColumn(string sysName, string caption, WorkScheduleColumnType type)
        {
            // Takes the first AddCustomAttribute overload with four parameters whose first accepts
            // the current project and whose second is a string; the third is filled with an
            // attribute type and the fourth with the caption.
            var method = _model.GetType().GetMethods(InstanceMembers)
                .FirstOrDefault(m => m.Name == "AddCustomAttribute"
                                     && m.GetParameters().Length == 4
                                     && m.GetParameters()[0].ParameterType.IsInstanceOfType(_project)
                                     && m.GetParameters()[1].ParameterType == typeof(string));
            if (method == null)
            {
                throw new InvalidOperationException("CADLib не отдала метод AddCustomAttribute.");
            }

            var parameters = method.GetParameters();
            // The type argument is fitted to whatever the third parameter's type is, e.g. the enum
            // member whose name contains Text or Real, see ChooseAttributeType.
            var enumValue = ChooseAttributeType(parameters[2].ParameterType, type);
            method.Invoke(_model, new[] { _project, sysName, enumValue, caption });
            // Refresh asks the views to rebuild their custom columns and repaints, once at once
            // and once more from the message queue.
            Refresh();
        }

        public void UpdateCustomColumn(WorkScheduleColumnInfo column, string sysName, string caption)
        {
            // The column is looked up by SysName, Uid and Caption; a column no longer found among
            // the attributes is silently ignored here, unlike UpdateCustomValue, which throws.
            var attribute = FindCustomAttribute(column.SysName, column.Uid, column.Caption);
            if (attribute == null)
            {
                return;
            }

            var method = _model.GetType().GetMethods(InstanceMembers)
                .FirstOrDefault(m => m.Name == "UpdateCustomAttribute" && m.GetParameters().Length == 3);
            if (method == null)
            {
                throw new InvalidOperationException("CADLib не отдала метод UpdateCustomAttribute.");
            }

            // The identifier argument is built to match the first parameter's type, see
            // CreateCustomAttributeIdArgument; null means no member value, Guid or string form of
            // the Uid fits.
            var idArgument = CreateCustomAttributeIdArgument(method.GetParameters()[0].ParameterType, attribute);
            if (idArgument == null)
            {
                throw new InvalidOperationException("Не удалось получить идентификатор custom-атрибута CADLib.");
            }

            // Arguments go in the order identifier, new SysName, new caption.
            method.Invoke(_model, new[] { idArgument, sysName, caption });
            Refresh();
        }

        public void DeleteCustomColumn(WorkScheduleColumnInfo column)
        {
            // Same lookup as UpdateCustomColumn: an unknown column is a no-op, while a missing
            // DeleteCustomAttribute method or an identifier that cannot be built throws.
            var attribute = FindCustomAttribute(column.SysName, column.Uid, column.Caption);
            if (attribute == null)
            {
                return;
            }

            var method = _model.GetType().GetMethods(InstanceMembers)
                .FirstOrDefault(m => m.Name == "DeleteCustomAttribute" && m.GetParameters().Length == 1);
            if (method == null)
            {
                throw new InvalidOperationException("CADLib не отдала метод DeleteCustomAttribute.");
            }

            var idArgument = CreateCustomAttributeIdArgument(method.GetParameters()[0].ParameterType, attribute);
            if (idArgument == null)
            {
                throw new InvalidOperationException("Не удалось получить идентификатор custom-атрибута CADLib.");
            }

            method.Invoke(_model, new[] { idArgument });
            Refresh();
        }

        public List<WorkScheduleWorkInfo> GetWorks(IProgressIndicator progress = null)
        {
            // Table rows are always read, even when the data sources return works, because
            // MergeWorkInfos uses them to fill gaps. The progress indicator goes to the row scan
            // only when the data sources gave nothing, so one bar is never driven by both scans;
            // with no data-source works the row list is returned as is.
            var primaryWorks = GetWorksFromDataSources(progress);
            var tableWorks = GetWorksFromViewRows(primaryWorks.Any() ? null : progress);
            if (!primaryWorks.Any())
            {
                return tableWorks;
            }

            return MergeWorkInfos(primaryWorks, tableWorks);
        }

        private List<WorkScheduleWorkInfo> GetWorksFromViewRows(IProgressIndicator progress = null)
        {
            var result = new List<WorkScheduleWorkInfo>();
            // The row count is looked up on the view as RowCount, then under the row-count
            // aliases, then under those aliases on the view's Model; if all are missing, rowCount
            // stays -1.
            var rawRowCount = ReflectionHelper.GetMemberValue(_view, "RowCount")
                              ?? ReflectionHelper.GetMemberValue(_view, ReflectionConstants.RowCountAliases)
                              ?? ReflectionHelper.GetMemberValue(ReflectionHelper.GetMemberValue(_view, "Model"), ReflectionConstants.RowCountAliases);
            var rowCount = rawRowCount != null ? ReflectionHelper.ToInt(rawRowCount) : -1;
            // Without a positive count the scan runs up to 200000 rows and relies on the stop
            // rules below; a count of 37 scans rows 0 to 36.
            var upperBound = rowCount > 0 ? rowCount : 200000;
            if (progress != null)
            {
                // A known count sizes the bar and makes it determinate; otherwise the bar is
                // switched to indeterminate.
                if (rowCount > 0)
                {
                    progress.MaxValue = rowCount;
                    SetIndeterminate(progress, false);
                }
                else
                {
                    SetIndeterminate(progress, true);
                }
            }

            for (var i = 0; i < upperBound; i++)
            {
                if (progress != null && progress.IsCancelled)
                {
                    break;
                }

                // RowExists is optional: only an explicit false ends the scan, while a missing
                // method or a non-bool result lets the loop go on.
                var rowExists = ReflectionHelper.TryInvoke(_view, "RowExists", i);
                if (rowExists is bool exists && !exists)
                {
                    break;
                }

                // The work object comes from GetWork, then GetItem; a row can still yield cell
                // values without any work object.
                var item = ReflectionHelper.TryInvoke(_view, "GetWork", i) ?? ReflectionHelper.TryInvoke(_view, "GetItem", i);
                var tableRowValues = GetTableRowValues(i, item);
                // An empty row (no object, no usable cells) ends the scan, except at row 0 or when
                // neither a bool RowExists nor a row count is available, where empty rows up to
                // index 1000 are skipped. Since && binds tighter than ||, an empty row 5 ends the
                // scan when RowExists returns bools; with neither, empty rows are skipped until an
                // empty row 1001 stops it.
                if (item == null && !tableRowValues.Any())
                {
                    if (i <= 0 || rowExists is not bool && rawRowCount == null)
                    {
                        if (i <= 1000)
                        {
                            continue;
                        }
                    }

                    break;
                }

                // A row without a work object still produces an entry, built from its cell values
                // alone.
                var info = item == null
                    ? new WorkScheduleWorkInfo()
                    : CreateWorkInfo(item);
                ApplyTableRowValues(info, tableRowValues);
                // Runs after the cell values are applied, so the actual-duration fallback copies a
                // plan duration the row may just have supplied.
                EnsureActualDurationFallback(info);
                result.Add(info);
                if (progress != null)
                {
                    progress.UpdateCurrentValue();
                }

                // DoEvents lets the window process messages between rows, which keeps it
                // responsive during long scans.
                Application.DoEvents();
            }

            return result;
        }

        // Apart from the scans: a method naming the WPF dialog does not compile under Mono (no WPF).
        private static void SetIndeterminate(IProgressIndicator progress, bool value)
        {
            // Only a ProgressDialog has an indeterminate mode here; any other indicator is left
            // unchanged.
            if (progress is ProgressDialog progressDialog)
            {
                progressDialog.IsIndeterminate = value;
            }
        }

        private List<WorkScheduleWorkInfo> MergeWorkInfos(List<WorkScheduleWorkInfo> primaryWorks, List<WorkScheduleWorkInfo> tableWorks)
        {
            // Null or empty lists short-circuit: with no primary works the table list, or a new
            // empty list, is returned; with no table works the primary list is returned untouched.
            if (primaryWorks == null || primaryWorks.Count == 0)
            {
                return tableWorks ?? new List<WorkScheduleWorkInfo>();
            }

            if (tableWorks == null || tableWorks.Count == 0)
            {
                return primaryWorks;
            }

            // Table rows are indexed by positive WorkId, the first row per id winning; rows
            // without an id can only be matched by position.
            var tableByWorkId = tableWorks
                .Where(work => work.WorkId > 0)
                .GroupBy(work => work.WorkId)
                .ToDictionary(group => group.Key, group => group.First());

            for (var i = 0; i < primaryWorks.Count; i++)
            {
                var target = primaryWorks[i];
                WorkScheduleWorkInfo supplement = null;
                // Matching prefers the WorkId; only when that finds nothing is the table row at
                // the same index used, e.g. primary work 3 with WorkId 0 takes table row 3 if one
                // exists, whatever that row's id.
                if (target.WorkId > 0)
                {
                    tableByWorkId.TryGetValue(target.WorkId, out supplement);
                }

                if (supplement == null && i < tableWorks.Count)
                {
                    supplement = tableWorks[i];
                }

                if (supplement != null)
                {
                    MergeWorkInfo(target, supplement);
                }
            }

            // Primary entries are changed in place and the same list is returned; table rows not
            // matched to any primary work are dropped.
            return primaryWorks;
        }

        private static void MergeWorkInfo(WorkScheduleWorkInfo target, WorkScheduleWorkInfo supplement)
        {
            // Fills only what the target lacks: a null work or date, a non-positive id, a blank
            // code or caption, an empty object-id list. Values the target already has are kept,
            // with durations the only case where a default value is replaced.
            if (target == null || supplement == null)
            {
                return;
            }

            if (target.Work == null)
            {
                target.Work = supplement.Work;
            }

            if (target.WorkId <= 0)
            {
                target.WorkId = supplement.WorkId;
            }

            if (string.IsNullOrWhiteSpace(target.WorkCode))
            {
                target.WorkCode = supplement.WorkCode;
            }

            if (string.IsNullOrWhiteSpace(target.Caption))
            {
                target.Caption = supplement.Caption;
            }

            if ((target.ObjectIds == null || target.ObjectIds.Count == 0) && supplement.ObjectIds != null && supplement.ObjectIds.Count > 0)
            {
                target.ObjectIds = supplement.ObjectIds;
            }

            if (!target.StartDate.HasValue)
            {
                target.StartDate = supplement.StartDate;
            }

            if (!target.EndDate.HasValue)
            {
                target.EndDate = supplement.EndDate;
            }

            // A duration moves over only when the target's is default and the supplement's is not,
            // with its source: a target of 1 day from <default 1 day> takes 4 days from
            // PlanDuration=4, while a target of 3 days from DurationDays=3 keeps its value.
            if (IsDefaultDuration(target.DurationDays, target.DurationSource) && !IsDefaultDuration(supplement.DurationDays, supplement.DurationSource))
            {
                target.DurationDays = supplement.DurationDays;
                target.DurationSource = supplement.DurationSource;
            }

            // Diagnostics are combined rather than replaced; AppendDiagnostics drops text the
            // target already contains.
            target.DurationDiagnostics = AppendDiagnostics(target.DurationDiagnostics, supplement.DurationDiagnostics);

            if (!target.ActualStartDate.HasValue)
            {
                target.ActualStartDate = supplement.ActualStartDate;
            }

            if (!target.ActualEndDate.HasValue)
            {
                target.ActualEndDate = supplement.ActualEndDate;
            }

            if (IsDefaultDuration(target.ActualDurationDays, target.ActualDurationSource) && !IsDefaultDuration(supplement.ActualDurationDays, supplement.ActualDurationSource))
            {
                target.ActualDurationDays = supplement.ActualDurationDays;
                target.ActualDurationSource = supplement.ActualDurationSource;
            }

            target.ActualDurationDiagnostics = AppendDiagnostics(target.ActualDurationDiagnostics, supplement.ActualDurationDiagnostics);
            // Run last so a plan duration just merged in reaches an actual duration that is still
            // default.
            EnsureActualDurationFallback(target);
        }

        private Dictionary<string, object> GetTableRowValues(int rowIndex, object work)
        {
            // Collects every usable cell of one row keyed by column caption, case-insensitively.
            // Columns come from the view and then the Gantt chart and are de-duplicated by their
            // index-plus-normalized-caption key, so the view's copy of a shared column is kept.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var tableColumns = EnumerateTableColumns(_view)
                .Concat(EnumerateTableColumns(_ganttChart))
                .GroupBy(column => column.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First());

            foreach (var tableColumn in tableColumns)
            {
                // A value is sought from the column's own getter first, then from a cell accessor
                // on the view, then on the Gantt chart, stopping at the first non-null result.
                var value = TryGetColumnValue(tableColumn.Column, work, rowIndex, tableColumn.Index)
                            ?? TryGetTableCellValue(_view, rowIndex, tableColumn.Index)
                            ?? TryGetTableCellValue(_ganttChart, rowIndex, tableColumn.Index);
                value = ReflectionHelper.UnwrapOptionLike(value);
                // Only non-blank strings and simple-typed values are kept; when two columns share
                // a caption, the later one's value replaces the earlier one's.
                if (ShouldUseTableCellValue(value))
                {
                    result[tableColumn.Caption] = value;
                }
            }

            return result;
        }

        private static void ApplyTableRowValues(WorkScheduleWorkInfo info, Dictionary<string, object> rowValues)
        {
            if (info == null || rowValues == null || rowValues.Count == 0)
            {
                return;
            }

            // Code and caption from the row are used only when the work has none; values are
            // trimmed, and a blank cell is ignored.
            if (string.IsNullOrWhiteSpace(info.WorkCode)
                && TryGetRowValue(rowValues, ReflectionConstants.WorkCodeColumnAliases, out var codeValue, out _))
            {
                var code = codeValue?.ToString();
                if (!string.IsNullOrWhiteSpace(code))
                {
                    info.WorkCode = code.Trim();
                }
            }

            if (string.IsNullOrWhiteSpace(info.Caption)
                && TryGetRowValue(rowValues, ReflectionConstants.WorkNameColumnAliases, out var nameValue, out _))
            {
                var name = nameValue?.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    info.Caption = name.Trim();
                }
            }

            // tableStart and tableEnd record what the row said even when the work already has
            // dates, so the diagnostics below always show the row's values.
            DateTime? tableStart = null;
            DateTime? tableEnd = null;
            if (TryGetRowValue(rowValues, ReflectionConstants.StartDateColumnAliases, out var startValue, out var startSource)
                && TryParseDateValue(startValue, out var parsedStart))
            {
                tableStart = parsedStart;
                if (!info.StartDate.HasValue)
                {
                    info.StartDate = parsedStart;
                }
            }

            if (TryGetRowValue(rowValues, ReflectionConstants.EndDateColumnAliases, out var endValue, out var endSource)
                && TryParseDateValue(endValue, out var parsedEnd))
            {
                tableEnd = parsedEnd;
                if (!info.EndDate.HasValue)
                {
                    info.EndDate = parsedEnd;
                }
            }

            var tableDuration = 0d;
            // A row duration is used when it parses to a positive number and the current duration
            // is default, raised to at least 1 day: a cell of 0.5 gives 1 day with source column
            // <caption>=0.5.
            var hasTableDuration = TryGetRowValue(rowValues, ReflectionConstants.DurationColumnAliases, out var durationValue, out var durationSource)
                                   && TryConvertDurationDays(durationValue, out tableDuration);
            if (hasTableDuration && IsDefaultDuration(info.DurationDays, info.DurationSource))
            {
                info.DurationDays = Math.Max(1d, tableDuration);
                info.DurationSource = "column " + durationSource + "=" + FormatDurationValue(durationValue);
            }
            else if (!hasTableDuration && IsDefaultDuration(info.DurationDays, info.DurationSource)
                     && info.StartDate.HasValue && info.EndDate.HasValue)
            {
                // With no row duration, a default duration and both dates known (from the work or
                // the row), the duration becomes the Mon-Fri count of those dates, e.g. a Monday
                // to the following Tuesday gives 7.
                var dateDurationCandidate = TryCreateDateDurationCandidate(info.StartDate, info.EndDate);
                if (dateDurationCandidate != null)
                {
                    info.DurationDays = dateDurationCandidate.Days;
                    info.DurationSource = dateDurationCandidate.Source;
                }
            }

            // Diagnostics list the raw row values found, dates as yyyy-MM-dd and the duration in
            // round-trip G17 form, appended once behind a table row: prefix.
            var diagnostics = new List<string>();
            if (tableStart.HasValue)
            {
                diagnostics.Add(startSource + "=" + tableStart.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            if (tableEnd.HasValue)
            {
                diagnostics.Add(endSource + "=" + tableEnd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            if (hasTableDuration)
            {
                diagnostics.Add(durationSource + "=" + tableDuration.ToString("G17", CultureInfo.InvariantCulture));
            }

            if (diagnostics.Count > 0)
            {
                info.DurationDiagnostics = AppendDiagnostics(info.DurationDiagnostics, "table row: " + string.Join("; ", diagnostics));
            }

            // Called even when nothing above changed, so an actual duration that is still default
            // always mirrors the plan duration.
            EnsureActualDurationFallback(info);
        }

        private static void EnsureActualDurationFallback(WorkScheduleWorkInfo info)
        {
            // A real actual duration is left alone. Otherwise missing actual dates take the plan
            // dates and the actual days copy the plan days (at least 1), with source fallback:
            // plus the plan source; since IsDefaultDuration counts fallback: sources as default, a
            // later call refreshes the copy after the plan duration has changed.
            if (info == null || !IsDefaultDuration(info.ActualDurationDays, info.ActualDurationSource))
            {
                return;
            }

            info.ActualStartDate = info.ActualStartDate ?? info.StartDate;
            info.ActualEndDate = info.ActualEndDate ?? info.EndDate;
            info.ActualDurationDays = Math.Max(1d, info.DurationDays);
            info.ActualDurationSource = "fallback: " + (info.DurationSource ?? "<default 1 day>");
            info.ActualDurationDiagnostics = AppendDiagnostics(
                info.ActualDurationDiagnostics,
                "fallback=" + info.DurationDays.ToString("G17", CultureInfo.InvariantCulture) + " [" + (info.DurationSource ?? "<default 1 day>") + "]");
        }

        private static IEnumerable<TableColumnInfo> EnumerateTableColumns(object root)
        {
            // Lazily yields the distinct captioned columns found on root. The same collection is
            // often reachable through several members, e.g. a named member and again as a property
            // whose name contains Column, so the seen set, keyed by index and normalized caption,
            // keeps each column once per root.
            if (root == null)
            {
                yield break;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in EnumerateColumnCollections(root))
            {
                foreach (var column in EnumerateTableColumnsFromValue(source))
                {
                    if (column == null || string.IsNullOrWhiteSpace(column.Caption) || !seen.Add(column.Key))
                    {
                        continue;
                    }

                    yield return column;
                }
            }
        }

        private static IEnumerable<object> EnumerateColumnCollections(object root)
        {
            // Well-known collection names come first, so their columns win de-duplication; then
            // every non-indexed property and every field whose name contains Column, in reflection
            // order.
            foreach (var memberName in new[] { "Columns", "mColumns", "ColumnInfos", "ColumnsInfo", "VisibleColumns", "mVisibleColumns" })
            {
                var value = ReflectionHelper.GetMemberValue(root, memberName);
                if (value != null)
                {
                    yield return value;
                }
            }

            foreach (var property in root.GetType().GetProperties(InstanceMembers))
            {
                if (property.GetIndexParameters().Length != 0 || property.Name.IndexOf("Column", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Property getters on UI objects may throw; TryGetPropertyValue turns any failure
                // into null so the scan carries on.
                var value = TryGetPropertyValue(root, property);
                if (value != null)
                {
                    yield return value;
                }
            }

            foreach (var field in root.GetType().GetFields(InstanceMembers))
            {
                if (field.Name.IndexOf("Column", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                var value = TryGetFieldValue(root, field);
                if (value != null)
                {
                    yield return value;
                }
            }
        }

        private static IEnumerable<TableColumnInfo> EnumerateTableColumnsFromValue(object value)
        {
            // Strings and simple values are excluded before enumeration, since a string is itself
            // enumerable as characters.
            if (value == null || value is string || ReflectionHelper.IsSimpleType(value.GetType()))
            {
                yield break;
            }

            // The index counts every item, including ones rejected below, so the fallback index
            // stays equal to the item's position in the collection.
            var index = 0;
            foreach (var column in ReflectionHelper.AsEnumerable(value))
            {
                var info = CreateTableColumnInfo(column, index);
                if (info != null)
                {
                    yield return info;
                }

                index++;
            }
        }

        private static TableColumnInfo CreateTableColumnInfo(object column, int fallbackIndex)
        {
            if (column == null || column is string || ReflectionHelper.IsSimpleType(column.GetType()))
            {
                return null;
            }

            // The caption comes from a header alias member, otherwise from ToString when that is
            // not just the type's full name, which is what an object that does not override
            // ToString returns; with neither, the column is dropped.
            var caption = ReflectionHelper.GetStringMember(column, ReflectionConstants.ColumnHeaderAliases);
            if (string.IsNullOrWhiteSpace(caption))
            {
                var text = column.ToString();
                if (!string.IsNullOrWhiteSpace(text) && text != column.GetType().FullName)
                {
                    caption = text;
                }
            }

            if (string.IsNullOrWhiteSpace(caption))
            {
                return null;
            }

            // An explicit index member wins over the position. The key joins index and normalized
            // caption, e.g. index 2 and caption Start Date give 2|startdate, while Caption keeps
            // the original text, trimmed.
            var index = GetColumnIndex(column) ?? fallbackIndex;
            var normalizedCaption = NormalizeColumnName(caption);
            return new TableColumnInfo
            {
                Column = column,
                Index = index,
                Caption = caption.Trim(),
                Key = index.ToString(CultureInfo.InvariantCulture) + "|" + normalizedCaption
            };
        }

        private static int? GetColumnIndex(object column)
        {
            // The first alias whose value converts to a non-negative int is used; missing,
            // negative and unconvertible values fall through to the next alias, and null tells the
            // caller to use the position.
            foreach (var alias in ReflectionConstants.ColumnIndexAliases)
            {
                if (TryConvertToInt(ReflectionHelper.GetMemberValue(column, alias), out var value) && value >= 0)
                {
                    return value;
                }
            }

            return null;
        }

        private static object TryGetColumnValue(object column, object work, int rowIndex, int columnIndex)
        {
            if (column == null)
            {
                return null;
            }

            // Each named delegate member is tried with four argument shapes: (work), (row), (work,
            // column), (row, column index). TryCreateArguments rejects shapes whose count or types
            // do not fit and any shape with a null candidate, so without a work object only the
            // index-based shapes can run.
            foreach (var memberName in new[] { "GetValue", "ValueGetter", "GetText", "TextGetter" })
            {
                if (ReflectionHelper.GetMemberValue(column, memberName) is Delegate del)
                {
                    var value = TryInvokeDelegate(del, work)
                                ?? TryInvokeDelegate(del, rowIndex)
                                ?? TryInvokeDelegate(del, work, column)
                                ?? TryInvokeDelegate(del, rowIndex, columnIndex);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            // Then any method on the column whose whole name is one of the cell-value names, with
            // the same four shapes; the first non-null result wins.
            foreach (var method in column.GetType().GetMethods(InstanceMembers))
            {
                if (!IsTableValueMethod(method.Name))
                {
                    continue;
                }

                var value = TryInvokeMethodWithCandidates(method, column, work)
                            ?? TryInvokeMethodWithCandidates(method, column, rowIndex)
                            ?? TryInvokeMethodWithCandidates(method, column, work, column)
                            ?? TryInvokeMethodWithCandidates(method, column, rowIndex, columnIndex);
                if (value != null)
                {
                    return value;
                }
            }

            return null;
        }

        private static object TryGetTableCellValue(object root, int rowIndex, int columnIndex)
        {
            // Asks root for the cell at (row, column) by position; no root or a negative index
            // gives null at once.
            if (root == null || rowIndex < 0 || columnIndex < 0)
            {
                return null;
            }

            // Named cell-value methods are tried first with exactly (row, column); after them, any
            // indexer with two parameters that accept the two ints.
            foreach (var method in root.GetType().GetMethods(InstanceMembers))
            {
                if (!IsTableValueMethod(method.Name))
                {
                    continue;
                }

                var value = TryInvokeMethodWithCandidates(method, root, rowIndex, columnIndex);
                if (value != null)
                {
                    return value;
                }
            }

            foreach (var property in root.GetType().GetProperties(InstanceMembers))
            {
                var parameters = property.GetIndexParameters();
                if (parameters.Length != 2)
                {
                    continue;
                }

                var arguments = TryCreateArguments(parameters, rowIndex, columnIndex);
                if (arguments == null)
                {
                    continue;
                }

                // Exceptions thrown inside an indexer arrive wrapped in TargetInvocationException;
                // those, like argument and state errors, are ignored and the next indexer is
                // tried.
                try
                {
                    var value = property.GetValue(root, arguments);
                    if (value != null)
                    {
                        return value;
                    }
                }
                catch (TargetInvocationException)
                {
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return null;
        }

        private static bool IsTableValueMethod(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // Whole-name match, case-insensitive: GetCellValue matches, while names that merely
            // contain one of these, such as TryGetValue, do not.
            return new[] { "GetCellValue", "GetCellText", "GetValue", "GetText", "CellValue", "CellText", "Value", "Text" }
                .Any(part => string.Equals(name, part, StringComparison.OrdinalIgnoreCase));
        }

        private static object TryInvokeDelegate(Delegate del, params object[] candidates)
        {
            // Invokes dynamically only when the candidates fit the delegate's parameters; an
            // exception raised inside the delegate comes wrapped in TargetInvocationException and,
            // like argument errors, yields null so the caller moves on to the next shape.
            if (del == null)
            {
                return null;
            }

            var arguments = TryCreateArguments(del.Method.GetParameters(), candidates);
            if (arguments == null)
            {
                return null;
            }

            try
            {
                return del.DynamicInvoke(arguments);
            }
            catch (TargetInvocationException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static object TryInvokeMethodWithCandidates(MethodInfo method, object target, params object[] candidates)
        {
            // Same argument fitting as for delegates; the call itself goes through
            // ReflectionHelper.TryInvoke.
            var arguments = TryCreateArguments(method.GetParameters(), candidates);
            return arguments == null ? null : ReflectionHelper.TryInvoke(method, target, arguments);
        }

        private static object[] TryCreateArguments(ParameterInfo[] parameters, params object[] candidates)
        {
            // An argument array is produced only when the counts match and every candidate is
            // non-null and convertible to its parameter's type; any failure returns null for the
            // whole shape. Parameters (int, int) with candidates (5, 2) give [5, 2]; with a single
            // candidate they give null.
            if (parameters.Length != candidates.Length)
            {
                return null;
            }

            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var candidate = candidates[i];
                if (candidate == null)
                {
                    return null;
                }

                if (!TryCreateValueArgument(parameters[i].ParameterType, candidate, out var argument))
                {
                    return null;
                }

                arguments[i] = argument;
            }

            return arguments;
        }

        private static bool TryGetRowValue(
            Dictionary<string, object> rowValues,
            IEnumerable<string> aliases,
            out object value,
            out string source)
        {
            // Alias order sets priority: for each alias in turn every row entry is scanned, so the
            // first alias with any matching column wins even if a later alias would match exactly.
            // The matching caption comes back as source for diagnostics.
            foreach (var alias in aliases ?? Enumerable.Empty<string>())
            {
                foreach (var entry in rowValues)
                {
                    if (!ColumnNameMatches(entry.Key, alias))
                    {
                        continue;
                    }

                    value = entry.Value;
                    source = entry.Key;
                    return true;
                }
            }

            value = null;
            source = null;
            return false;
        }

        private static bool ColumnNameMatches(string columnName, string alias)
        {
            // Compares normalized names. Equal names match; a one-character column matches only
            // aliases that start with it; otherwise either name being a prefix or part of the
            // other counts. Column Start date (startdate) matches alias Start, and column S
            // matches alias StartDate but not alias Days.
            var normalizedColumn = NormalizeColumnName(columnName);
            var normalizedAlias = NormalizeColumnName(alias);
            if (string.IsNullOrWhiteSpace(normalizedColumn) || string.IsNullOrWhiteSpace(normalizedAlias))
            {
                return false;
            }

            if (string.Equals(normalizedColumn, normalizedAlias, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalizedColumn.Length == 1)
            {
                return normalizedAlias.StartsWith(normalizedColumn, StringComparison.OrdinalIgnoreCase);
            }

            return normalizedColumn.StartsWith(normalizedAlias, StringComparison.OrdinalIgnoreCase)
                   || normalizedAlias.StartsWith(normalizedColumn, StringComparison.OrdinalIgnoreCase)
                   || normalizedColumn.Contains(normalizedAlias)
                   || normalizedAlias.Contains(normalizedColumn);
        }

        private static string NormalizeColumnName(string value)
        {
            // Lower-cases invariantly and keeps only letters and digits, e.g. Start-Date 1 becomes
            // startdate1; null or blank gives the empty string, which ColumnNameMatches treats as
            // no match.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value
                .ToLowerInvariant()
                .Where(char.IsLetterOrDigit)
                .ToArray());
        }

        private static bool ShouldUseTableCellValue(object value)
        {
            // Whitespace-only text counts as empty; a non-string value is kept only when
            // ReflectionHelper.IsSimpleType accepts its type, so object-valued cells are ignored.
            if (value == null)
            {
                return false;
            }

            if (value is string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            return ReflectionHelper.IsSimpleType(value.GetType());
        }

        private static bool TryParseDateValue(object value, out DateTime date)
        {
            // A DateTime passes through; anything else is parsed as text under the current
            // culture, then ru-RU, then the invariant culture. The first culture that parses
            // decides, so an ambiguous day/month text is read the way the current culture reads it
            // whenever that culture accepts it.
            if (value is DateTime dateTime)
            {
                date = dateTime;
                return true;
            }

            var text = value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                date = default;
                return false;
            }

            foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.GetCultureInfo("ru-RU"), CultureInfo.InvariantCulture })
            {
                if (DateTime.TryParse(text, culture, DateTimeStyles.AllowWhiteSpaces, out date))
                {
                    return true;
                }
            }

            date = default;
            return false;
        }

        private static bool TryConvertToInt(object value, out int result)
        {
            // Uses invariant Convert.ToInt32, so a double 2.6 rounds to 3 and the text 7 gives 7;
            // anything that throws, such as non-numeric text, overflow or an object that cannot be
            // converted, gives false and 0.
            try
            {
                result = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                // A missing member (null) gives no index.
                return value != null;
            }
            catch
            {
                result = 0;
                return false;
            }
        }

        /// <summary>
        /// A duration counts as default, and so may be replaced, when it is zero or negative, has
        /// no source, came from a fallback, or is at most one day and came from a default or a
        /// "Duration=" member. Example: 1 day from "Duration=1" is default; 1 day from
        /// "DurationDays=1" is not; 3 days from any source but a fallback is not.
        /// </summary>
        private static bool IsDefaultDuration(double days, string source)
        {
            if (days <= 0 || string.IsNullOrWhiteSpace(source))
            {
                return true;
            }

            return source.StartsWith("fallback:", StringComparison.OrdinalIgnoreCase)
                   || days <= 1d
                   && (source.IndexOf("<default", StringComparison.OrdinalIgnoreCase) >= 0
                       || source.StartsWith("Duration=", StringComparison.OrdinalIgnoreCase));
        }

        private static string AppendDiagnostics(string existing, string addition)
        {
            // The placeholder <no duration candidates> is treated as empty on either side. An
            // addition already contained in the existing text, case-insensitively, is dropped,
            // which stops repeated merge and fallback passes from duplicating entries; otherwise
            // the parts are joined with a semicolon.
            if (string.IsNullOrWhiteSpace(addition) || addition == "<no duration candidates>")
            {
                return existing;
            }

            if (string.IsNullOrWhiteSpace(existing) || existing == "<no duration candidates>")
            {
                return addition;
            }

            if (existing.IndexOf(addition, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return existing;
            }

            return existing + "; " + addition;
        }
        public void UpdateCustomValue(WorkScheduleWorkInfo work, WorkScheduleColumnInfo column, object value)
        {
            // The column must resolve to a custom attribute or the call throws. The value is
            // converted to the column type, then each cached overload is tried; overloads whose
            // arguments cannot be built are skipped, and argument or cast errors are logged (only
            // with diagnostic logging on) before the next one. Any other exception propagates; if
            // no overload succeeds, InvalidOperationException is thrown.
            var attribute = FindCustomAttribute(column.SysName, column.Uid, column.Caption);
            if (attribute == null)
            {
                throw new InvalidOperationException($"Колонка \"{column.Caption}\" не найдена среди custom-атрибутов CADLib.");
            }

            var sanitized = SanitizeValue(value, column.Type);
            foreach (var method in _updateCustomValueMethods)
            {
                var args = TryCreateUpdateCustomValueArguments(method, work, attribute, sanitized);
                if (args == null)
                {
                    continue;
                }

                try
                {
                    method.Invoke(_model, args);
                    return;
                }
                catch (Exception ex) when (IsRecoverableUpdateCustomValueFailure(ex))
                {
                    if (XmlSettings.IsDiagnosticLoggingEnabled)
                    {
                        Log.Debug(ex, "Перегрузка CADLib UpdateCustomValue отклонила аргументы; пробуем следующую перегрузку");
                    }
                }
            }

            throw new InvalidOperationException("CADLib не отдала подходящий метод UpdateCustomValue.");
        }

        public object ClearCustomValue(WorkScheduleWorkInfo work, WorkScheduleColumnInfo column)
        {
            // Clearing tries null, then the empty string, then for Number columns DBNull, each
            // against every overload, and accepts a wider set of failures than UpdateCustomValue.
            // If nothing clears a Number column, 0 is written through UpdateCustomValue and 0d
            // returned; a Text column then throws.
            var attribute = FindCustomAttribute(column.SysName, column.Uid, column.Caption);
            if (attribute == null)
            {
                throw new InvalidOperationException($"Колонка \"{column.Caption}\" не найдена среди custom-атрибутов CADLib.");
            }

            // Candidate order matters: the first candidate any overload accepts is the one
            // reported. DBNull only fits object- or DBNull-typed parameters, because converting it
            // to a number fails inside TryCreateValueArgument.
            foreach (var candidate in GetClearValueCandidates(column.Type))
            {
                foreach (var method in _updateCustomValueMethods)
                {
                    var args = TryCreateUpdateCustomValueArguments(method, work, attribute, candidate);
                    if (args == null)
                    {
                        continue;
                    }

                    try
                    {
                        method.Invoke(_model, args);
                        // A null that was written is reported as the empty string, so callers
                        // never receive null from a successful clear.
                        return candidate ?? string.Empty;
                    }
                    catch (Exception ex) when (IsRecoverableClearCustomValueFailure(ex))
                    {
                        if (XmlSettings.IsDiagnosticLoggingEnabled)
                        {
                            Log.Debug(ex, "Перегрузка CADLib UpdateCustomValue не очистила значение; пробуем следующий вариант");
                        }
                    }
                }
            }

            if (column.Type == WorkScheduleColumnType.Number)
            {
                // Last resort for number columns; this goes through the normal write path and can
                // throw exactly as UpdateCustomValue does.
                UpdateCustomValue(work, column, 0d);
                return 0d;
            }

            throw new InvalidOperationException("CADLib не отдала подходящий метод UpdateCustomValue для очистки значения.");
        }

        public void Refresh(bool reloadWorkData = false)
        {
            // With reloadWorkData the form's loadWorkData runs first. The view is then refreshed
            // at once and again through BeginInvoke, so a second pass runs after the messages
            // already queued, and DoEvents finally processes pending messages.
            if (reloadWorkData)
            {
                ReflectionHelper.TryInvoke(_mainForm, "loadWorkData");
            }

            RefreshCurrentView();
            ScheduleDeferredRefresh();
            Application.DoEvents();
        }

        private void RefreshCurrentView()
        {
            // The cached view rebuilds its custom columns and the form is asked to show the works
            // view; then control, Gantt chart and view are resolved again, falling back to the
            // cached ones, so the live control gets refreshed even when it is not the one captured
            // at construction.
            ReflectionHelper.TryInvoke(_view, "updateCustomColumns");
            ReflectionHelper.TryInvoke(_mainForm, "SwitchToWorksView");

            var currentControl = GetWorkMgmtControl(_mainForm) ?? _workMgmtControl;
            var currentGanttChart = ReflectionHelper.GetMemberValue(currentControl, "ganttChart1") ?? _ganttChart;
            var currentView = ReflectionHelper.GetMemberValue(currentControl, "View")
                              ?? ReflectionHelper.GetMemberValue(currentGanttChart, "View")
                              ?? _view;
            // The current view rebuilds its custom columns, column widths are reset, and view,
            // chart and control each get Invalidate, Refresh and Update.
            ReflectionHelper.TryInvoke(currentView, "updateCustomColumns");
            ReflectionHelper.TryInvoke(currentControl, "ResetMaximumColumnWidths");
            RefreshControl(currentView);
            RefreshControl(currentGanttChart);
            RefreshControl(currentControl);
        }

        private void ScheduleDeferredRefresh()
        {
            // BeginInvoke needs a live window handle, so the deferred pass is skipped when the
            // control is not a WinForms Control, is disposed or disposing, or has no handle yet.
            // The posted RefreshCurrentView does not schedule another pass.
            if (!((GetWorkMgmtControl(_mainForm) ?? _workMgmtControl) is Control control)
                || control.IsDisposed
                || control.Disposing
                || !control.IsHandleCreated)
            {
                return;
            }

            try
            {
                control.BeginInvoke(new Action(RefreshCurrentView));
            }
            catch (Exception ex)
            {
                // A failure to post the deferred refresh is not rethrown; it is only logged, and
                // only with diagnostic logging on.
                if (XmlSettings.IsDiagnosticLoggingEnabled)
                {
                    Log.Debug(ex, "Не удалось запланировать отложенное обновление таблицы работ");
                }
            }
        }

        private static object SanitizeValue(object value, WorkScheduleColumnType type)
        {
            // Number columns always get a double: null or blank gives 0, numeric types are
            // widened, and other values are parsed after commas become dots, so the text 1,5 gives
            // 1.5 and the text abc gives 0. Other columns get the value's text, with null becoming
            // the empty string.
            if (type == WorkScheduleColumnType.Number)
            {
                if (value == null || value is string text && string.IsNullOrWhiteSpace(text))
                {
                    return 0d;
                }

                if (value is double d)
                {
                    return d;
                }

                if (value is float f)
                {
                    return (double)f;
                }

                if (value is int i)
                {
                    return (double)i;
                }

                if (value is long l)
                {
                    return (double)l;
                }

                if (value is decimal m)
                {
                    return (double)m;
                }

                if (double.TryParse(value.ToString().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }

                return 0d;
            }

            return value?.ToString() ?? string.Empty;
        }

        private static IEnumerable<object> GetClearValueCandidates(WorkScheduleColumnType type)
        {
            // Yielded lazily; ClearCustomValue stops reading candidates at the first successful
            // write.
            yield return null;
            yield return string.Empty;
            if (type == WorkScheduleColumnType.Number)
            {
                yield return DBNull.Value;
            }
        }

        private List<CustomAttributeInfo> GetCustomAttributes()
        {
            // Gathers attributes from parameterless model methods named CustomAttributes or
            // loadCustomAttributes, then from alias members on the project and then the model. The
            // list is rebuilt on every call, including once for each value written through
            // FindCustomAttribute.
            var attributes = new List<CustomAttributeInfo>();

            var modelMethods = _model.GetType().GetMethods(InstanceMembers)
                .Where(method => method.Name == "CustomAttributes" || method.Name == "loadCustomAttributes")
                .ToList();
            foreach (var method in modelMethods)
            {
                var parameters = method.GetParameters();
                if (parameters.Length != 0)
                {
                    continue;
                }

                var result = ReflectionHelper.TryInvoke(method, _model, null);
                foreach (var item in ReflectionHelper.AsEnumerable(result))
                {
                    AddAttribute(attributes, item);
                }
            }

            foreach (var source in new[] { _project, _model })
            {
                foreach (var alias in ReflectionConstants.CustomAttrAliases)
                {
                    foreach (var item in ReflectionHelper.AsEnumerable(ReflectionHelper.GetMemberValue(source, alias)))
                    {
                        AddAttribute(attributes, item);
                    }
                }
            }

            // Attributes with neither SysName nor Uid are dropped, and duplicates by Uid, or by
            // SysName when Uid is null, keep the first, so method results win over member values.
            return attributes
                .Where(attribute => !string.IsNullOrWhiteSpace(attribute.SysName) || !string.IsNullOrWhiteSpace(attribute.Uid))
                .GroupBy(attribute => attribute.Uid ?? attribute.SysName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        private void AddAttribute(List<CustomAttributeInfo> target, object attribute)
        {
            if (attribute == null)
            {
                return;
            }

            // SysName, caption (falling back to SysName), identity and type come from alias
            // members; the raw attribute object is kept for building method arguments later.
            var sysName = ReflectionHelper.GetStringMember(attribute, ReflectionConstants.SysNameAliases);
            var caption = ReflectionHelper.GetStringMember(attribute, ReflectionConstants.CaptionAliases) ?? sysName;
            var uid = ReflectionHelper.GetStringMember(attribute, ReflectionConstants.IdentityAliases);
            var type = GetAttributeType(attribute);
            target.Add(new CustomAttributeInfo
            {
                Attribute = attribute,
                SysName = sysName,
                Caption = caption,
                Uid = uid,
                Type = type
            });
        }

        private CustomAttributeInfo FindCustomAttribute(params string[] aliases)
        {
            // Two passes, case-insensitive: first any attribute whose SysName or Uid equals any
            // non-blank alias, then, only if none, one whose Caption equals an alias; so an exact
            // SysName or Uid match anywhere beats a caption match.
            var attributes = GetCustomAttributes();
            var nonBlankAliases = aliases.Where(alias => !string.IsNullOrWhiteSpace(alias)).ToList();
            var direct = attributes.FirstOrDefault(attr => nonBlankAliases.Any(alias =>
                string.Equals(attr.SysName, alias, StringComparison.OrdinalIgnoreCase)
                || string.Equals(attr.Uid, alias, StringComparison.OrdinalIgnoreCase)));
            if (direct != null)
            {
                return direct;
            }

            return attributes.FirstOrDefault(attr => nonBlankAliases.Any(alias =>
                string.Equals(attr.Caption, alias, StringComparison.OrdinalIgnoreCase)));
        }

        private object[] TryCreateUpdateCustomValueArguments(MethodInfo method, WorkScheduleWorkInfo work, CustomAttributeInfo attribute, object value)
        {
            // Two overload shapes are supported. (int work id, int attribute id, value) needs a
            // positive WorkId, a value convertible to the third parameter and a positive attribute
            // id. (work object, attribute id, int, value) needs the stored work object to fit the
            // first parameter, and its int argument is passed as 0. Anything else returns null so
            // the caller tries the next overload.
            if (attribute == null)
            {
                return null;
            }

            var parameters = method.GetParameters();
            if (parameters.Length == 3
                && parameters[0].ParameterType == typeof(int)
                && parameters[1].ParameterType == typeof(int)
                && work.WorkId > 0)
            {
                if (!TryCreateValueArgument(parameters[2].ParameterType, value, out var convertedValue))
                {
                    return null;
                }

                // The attribute id is read from the first two work-id alias members of the
                // attribute object, then from AttributeId; a non-positive result abandons this
                // shape and the four-parameter shape is checked.
                var rawAttributeId = ReflectionHelper.GetMemberValue(attribute.Attribute, ReflectionConstants.WorkIdAliases[0])
                                     ?? ReflectionHelper.GetMemberValue(attribute.Attribute, ReflectionConstants.WorkIdAliases[1])
                                     ?? ReflectionHelper.GetMemberValue(attribute.Attribute, "AttributeId");
                var attributeId = ReflectionHelper.ToInt(rawAttributeId);
                if (attributeId > 0)
                {
                    return new object[] { work.WorkId, attributeId, convertedValue };
                }
            }

            if (parameters.Length == 4 && parameters[0].ParameterType.IsInstanceOfType(work.Work))
            {
                var attributeArg = CreateCustomAttributeIdArgument(parameters[1].ParameterType, attribute);
                if (attributeArg != null
                    && parameters[2].ParameterType == typeof(int)
                    && TryCreateValueArgument(parameters[3].ParameterType, value, out var convertedValue))
                {
                    return new[] { work.Work, attributeArg, 0, convertedValue };
                }
            }

            return null;
        }

        private List<WorkScheduleWorkInfo> GetWorksFromDataSources(IProgressIndicator progress = null)
        {
            // Every work-collection alias on the project and then on the model is scanned, so the
            // same work may turn up several times; entries with a positive WorkId are kept once
            // per id, the others once per work object by that object's own equality.
            var works = new List<WorkScheduleWorkInfo>();
            var foundIds = new HashSet<int>();
            var foundItems = new HashSet<object>();
            var sources = new object[] { _project, _model };

            if (progress != null)
            {
                // The progress total sums the counts of every collection found, overlapping ones
                // included, so the bar may stop short of its maximum; without any known count the
                // bar is left as it was.
                var totalCount = 0;
                var hasKnownCount = false;
                foreach (var source in sources)
                {
                    if (source == null)
                    {
                        continue;
                    }

                    foreach (var alias in WorkCollectionAliases)
                    {
                        var collection = ReflectionHelper.GetMemberValue(source, alias);
                        if (collection == null)
                        {
                            continue;
                        }

                        var count = ReflectionHelper.GetMemberValue(collection, "Count") ?? ReflectionHelper.GetMemberValue(collection, "Length");
                        if (count != null)
                        {
                            totalCount += ReflectionHelper.ToInt(count);
                            hasKnownCount = true;
                        }
                    }
                }

                if (hasKnownCount)
                {
                    progress.MaxValue = totalCount;
                    SetIndeterminate(progress, false);
                }
            }

            foreach (var source in sources)
            {
                if (source == null)
                {
                    continue;
                }

                foreach (var alias in WorkCollectionAliases)
                {
                    var collection = ReflectionHelper.GetMemberValue(source, alias);
                    if (collection == null)
                    {
                        continue;
                    }

                    foreach (var item in ReflectionHelper.AsEnumerable(collection))
                    {
                        // Cancellation breaks only the current collection's loop; every further
                        // collection is still fetched but stops at its first item, and the works
                        // read so far are returned.
                        if (progress != null && progress.IsCancelled)
                        {
                            break;
                        }

                        // Items are unwrapped before reading; CreateWorkInfo returns null only for
                        // a null item, which is skipped.
                        var unwrapped = ReflectionHelper.UnwrapOptionLike(item);
                        var info = CreateWorkInfo(unwrapped);
                        if (info == null)
                        {
                            continue;
                        }

                        if (info.WorkId > 0)
                        {
                            if (!foundIds.Add(info.WorkId))
                            {
                                continue;
                            }
                        }
                        else if (!foundItems.Add(info.Work))
                        {
                            continue;
                        }

                        works.Add(info);
                        if (progress != null)
                        {
                            progress.UpdateCurrentValue();
                        }

                        Application.DoEvents();
                    }
                }
            }

            return works;
        }

        private static IEnumerable<object> EnumerateWorkItems(object source)
        {
            if (source == null)
            {
                yield break;
            }

            foreach (var alias in WorkCollectionAliases)
            {
                var collection = ReflectionHelper.GetMemberValue(source, alias);
                foreach (var item in ReflectionHelper.AsEnumerable(collection))
                {
                    var unwrapped = ReflectionHelper.UnwrapOptionLike(item);
                    if (unwrapped != null)
                    {
                        yield return unwrapped;
                    }
                }
            }
        }

        private WorkScheduleWorkInfo CreateWorkInfo(object work)
        {
            // The plan duration is worked out first and handed to the actual-duration calculation
            // as its fallback, so a work with no actual data reports its plan days under a
            // fallback: source. WorkId is read as text and converted with ReflectionHelper.ToInt.
            if (work == null)
            {
                return null;
            }

            var durationInfo = GetDurationInfo(work,
                ReflectionConstants.DurationAliases,
                ReflectionConstants.StartDateAliases,
                ReflectionConstants.EndDateAliases);
            var actualDurationInfo = GetDurationInfo(work,
                ReflectionConstants.ActualDurationAliases,
                ReflectionConstants.ActualStartDateAliases,
                ReflectionConstants.ActualEndDateAliases,
                durationInfo);

            return new WorkScheduleWorkInfo
            {
                Work = work,
                WorkId = ReflectionHelper.ToInt(ReflectionHelper.GetStringMember(work, ReflectionConstants.WorkIdAliases)),
                WorkCode = ReflectionHelper.GetStringMember(work, ReflectionConstants.WorkCodeAliases),
                Caption = ReflectionHelper.GetStringMember(work, ReflectionConstants.NameAliases),
                ObjectIds = GetLinkedObjectIds(work),
                StartDate = durationInfo.Start,
                EndDate = durationInfo.End,
                ActualStartDate = actualDurationInfo.Start,
                ActualEndDate = actualDurationInfo.End,
                DurationDays = durationInfo.Days,
                ActualDurationDays = actualDurationInfo.Days,
                DurationSource = durationInfo.Source,
                ActualDurationSource = actualDurationInfo.Source,
                DurationDiagnostics = durationInfo.Diagnostics,
                ActualDurationDiagnostics = actualDurationInfo.Diagnostics
            };
        }

        private static bool TryCreateValueArgument(Type parameterType, object value, out object argument)
        {
            // Fits one value to a parameter type. null fits reference and nullable types and
            // leaves the argument null; an instance of the type passes unchanged. Otherwise only
            // IConvertible conversion is tried, never into string and never from a value with a
            // fractional part into an integral type: 2.0 to int gives 2, 2.5 to int fails, the
            // text 12 to int gives 12, and 5 to string fails.
            argument = null;
            if (parameterType == null)
            {
                return false;
            }

            if (value == null)
            {
                return !parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) != null;
            }

            if (parameterType.IsInstanceOfType(value))
            {
                argument = value;
                return true;
            }

            var targetType = Nullable.GetUnderlyingType(parameterType) ?? parameterType;
            if (targetType == typeof(string))
            {
                return false;
            }

            if (IsIntegralNumericType(targetType) && HasFractionalPart(value))
            {
                return false;
            }

            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType))
            {
                try
                {
                    argument = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                }
            }

            return false;
        }

        private static bool IsIntegralNumericType(Type type)
        {
            // Covers the eight integer type codes; char, decimal and the floating types do not
            // count as integral here.
            var typeCode = Type.GetTypeCode(type);
            return typeCode == TypeCode.Byte
                   || typeCode == TypeCode.SByte
                   || typeCode == TypeCode.Int16
                   || typeCode == TypeCode.UInt16
                   || typeCode == TypeCode.Int32
                   || typeCode == TypeCode.UInt32
                   || typeCode == TypeCode.Int64
                   || typeCode == TypeCode.UInt64;
        }

        private static bool HasFractionalPart(object value)
        {
            // Uses the remainder by 1. NaN and infinities fall to the default branch and report
            // false, after which the integral conversion overflows and the argument is rejected
            // anyway; types other than double, float and decimal always report false.
            switch (value)
            {
                case double d when !double.IsNaN(d) && !double.IsInfinity(d):
                    return Math.Abs(d % 1d) > double.Epsilon;
                case float f when !float.IsNaN(f) && !float.IsInfinity(f):
                    return Math.Abs(f % 1f) > float.Epsilon;
                case decimal decimalValue:
                    return decimalValue % 1m != 0m;
                default:
                    return false;
            }
        }

        private static bool IsRecoverableUpdateCustomValueFailure(Exception ex)
        {
            // Failures that mean the overload did not take these arguments: argument,
            // parameter-count and cast errors, thrown directly or wrapped in
            // TargetInvocationException by MethodInfo.Invoke.
            return ex is ArgumentException
                   || ex is TargetParameterCountException
                   || ex is InvalidCastException
                   || (ex is TargetInvocationException targetEx
                       && (targetEx.InnerException is ArgumentException || targetEx.InnerException is InvalidCastException));
        }

        private static bool IsRecoverableClearCustomValueFailure(Exception ex)
        {
            // Clearing also moves on after null references, direct or wrapped, and after wrapped
            // format errors, on top of everything UpdateCustomValue tolerates.
            return IsRecoverableUpdateCustomValueFailure(ex)
                   || ex is NullReferenceException
                   || (ex is TargetInvocationException targetEx
                       && (targetEx.InnerException is NullReferenceException || targetEx.InnerException is FormatException));
        }
        private List<int> GetLinkedObjectIds(object work)
        {
            // When the first link alias holds a dictionary, its keys are the object ids. Otherwise
            // every link alias is enumerated and each item is read as an id itself or, failing
            // that, through its ObjectId or Id member; only positive ids are kept, each once.
            if (ReflectionHelper.GetMemberValue(work, ReflectionConstants.LinkAliases[0]) is IDictionary links)
            {
                return links
                    .Keys
                    .Cast<object>()
                    .Select(ReflectionHelper.ToInt)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
            }

            return ReflectionConstants.LinkAliases
                .SelectMany(alias => ReflectionHelper.AsEnumerable(ReflectionHelper.GetMemberValue(work, alias)))
                .Select(item =>
                {
                    if (ReflectionHelper.ToInt(item) > 0)
                    {
                        return ReflectionHelper.ToInt(item);
                    }

                    return ReflectionHelper.ToInt(ReflectionHelper.GetMemberValue(item, "ObjectId") ?? ReflectionHelper.GetMemberValue(item, "Id"));
                })
                .Where(id => id > 0)
                .Distinct()
                .ToList();
        }

        private DurationInfo GetDurationInfo(
            object work,
            IEnumerable<string> durationAliases,
            string[] startAliases,
            string[] endAliases,
            DurationInfo fallback = null)
        {
            // Stages: 1) non-generic members (any name but exactly Duration) above 1 day, highest
            // priority then longest; 2) the Mon-Fri date count if above 1; 3) any member above 1,
            // then any member at all, then the date count. With nothing and a fallback, the
            // fallback's days are used; otherwise 1 day with source <default 1 day>. Days never
            // drop below 1.
            var candidates = GetDurationCandidates(work, durationAliases).ToList();
            var start = TryGetDate(work, startAliases);
            var end = TryGetDate(work, endAliases);
            var dateDurationCandidate = TryCreateDateDurationCandidate(start, end);

            // Duration=5 and PlanDuration=3 with dates Monday to Friday: stage 1 picks
            // PlanDuration (priority 80), giving 3. With only Duration=5 and the same dates, stage
            // 2 picks the date count 5 ahead of the generic member.
            var durationCandidate = candidates
                .Where(candidate => !IsGenericDurationAlias(candidate.Name) && candidate.Days > 1)
                .OrderByDescending(candidate => candidate.Priority)
                .ThenByDescending(candidate => candidate.Days)
                .FirstOrDefault();

            if (durationCandidate == null && dateDurationCandidate != null && dateDurationCandidate.Days > 1)
            {
                durationCandidate = dateDurationCandidate;
            }

            if (durationCandidate == null)
            {
                durationCandidate = candidates.Where(candidate => candidate.Days > 1)
                                         .OrderByDescending(candidate => candidate.Priority)
                                         .ThenByDescending(candidate => candidate.Days)
                                         .FirstOrDefault()
                                     ?? candidates.OrderByDescending(candidate => candidate.Priority)
                                         .ThenByDescending(candidate => candidate.Days)
                                         .FirstOrDefault()
                                     ?? dateDurationCandidate;
            }

            // The fallback applies only when no member candidate and no usable date pair exist;
            // the dates read here are still reported as Start and End.
            if (durationCandidate == null && fallback != null)
            {
                return new DurationInfo
                {
                    Days = Math.Max(1d, fallback.Days),
                    Start = start,
                    End = end,
                    Source = "fallback: " + fallback.Source,
                    Diagnostics = BuildDurationDiagnostics(candidates, dateDurationCandidate, fallback)
                };
            }

            return new DurationInfo
            {
                Days = Math.Max(1d, durationCandidate?.Days ?? 1d),
                Start = start,
                End = end,
                Source = durationCandidate?.Source ?? "<default 1 day>",
                Diagnostics = BuildDurationDiagnostics(candidates, dateDurationCandidate, fallback)
            };
        }

        private double GetDurationDays(object work)
        {
            return GetDurationInfo(work, ReflectionConstants.DurationAliases, ReflectionConstants.StartDateAliases, ReflectionConstants.EndDateAliases).Days;
        }

        private double GetActualDurationDays(object work)
        {
            return GetDurationInfo(
                work,
                ReflectionConstants.ActualDurationAliases,
                ReflectionConstants.ActualStartDateAliases,
                ReflectionConstants.ActualEndDateAliases,
                GetDurationInfo(work, ReflectionConstants.DurationAliases, ReflectionConstants.StartDateAliases, ReflectionConstants.EndDateAliases)).Days;
        }

        private DateTime? TryGetDate(object source, params string[] names)
        {
            // Returns the first alias value that is a DateTime or text parsable under the current
            // culture alone, unlike the three-culture parsing used for table cells.
            foreach (var name in names)
            {
                var value = ReflectionHelper.UnwrapOptionLike(ReflectionHelper.GetMemberValue(source, name));
                if (value is DateTime dt)
                {
                    return dt;
                }

                if (value is string text && DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                {
                    return dt;
                }
            }

            return null;
        }

        private static bool TryGetDurationDays(object source, IEnumerable<string> names, out double days)
        {
            var candidate = GetDurationCandidates(source, names)
                .OrderByDescending(item => item.Priority)
                .ThenByDescending(item => item.Days)
                .FirstOrDefault();
            if (candidate != null)
            {
                days = candidate.Days;
                return true;
            }

            days = 0;
            return false;
        }

        private static IEnumerable<DurationCandidate> GetDurationCandidates(object source, IEnumerable<string> names)
        {
            // One candidate per alias whose value converts to a positive number of days; Source
            // records alias and raw value, e.g. PlanDuration=3.
            foreach (var name in names ?? Enumerable.Empty<string>())
            {
                var value = ReflectionHelper.UnwrapOptionLike(ReflectionHelper.GetMemberValue(source, name));
                if (!TryConvertDurationDays(value, out var days))
                {
                    continue;
                }

                yield return new DurationCandidate
                {
                    Name = name,
                    Days = days,
                    Source = name + "=" + FormatDurationValue(value),
                    Priority = GetDurationAliasPriority(name)
                };
            }
        }

        private static DurationCandidate TryCreateDateDurationCandidate(DateTime? start, DateTime? end)
        {
            // Needs both dates and an end not earlier than the start, compared by date only; the
            // source text shows both dates as yyyy-MM-dd.
            if (!start.HasValue || !end.HasValue || end.Value.Date < start.Value.Date)
            {
                return null;
            }

            return new DurationCandidate
            {
                Name = "Start/End",
                Days = CountWeekdaysInclusive(start.Value.Date, end.Value.Date),
                Source = "dates " + start.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                         + ".." + end.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                         + " (Mon-Fri)",
                Priority = 50
            };
        }

        /// <summary>
        /// Counts Monday to Friday inclusive of both ends and never returns less than 1. Example:
        /// Fri..Mon gives 2 (Fri, Mon); Sat..Sun gives 0 weekdays, clamped to
        /// 1. Holidays are not excluded.
        /// </summary>
        private static double CountWeekdaysInclusive(DateTime start, DateTime end)
        {
            var days = 0;
            for (var date = start.Date; date <= end.Date; date = date.AddDays(1))
            {
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                {
                    days++;
                }
            }

            return Math.Max(1, days);
        }

        private static bool IsGenericDurationAlias(string name)
        {
            // Exact, case-insensitive match of Duration only; names such as PlanDuration or
            // DurationDays are not generic.
            return string.Equals(name, "Duration", StringComparison.OrdinalIgnoreCase);
        }

        private static int GetDurationAliasPriority(string name)
        {
            // Names containing Days score 100, names containing Plan, Fact, Actual or WorkDuration
            // 80, exactly Duration 10, anything else 40. The checks run in that order, so
            // ActualDays scores 100 and ActualDuration 80.
            if (string.IsNullOrWhiteSpace(name))
            {
                return 0;
            }

            if (name.IndexOf("DurationDays", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Days", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 100;
            }

            if (name.IndexOf("Plan", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Fact", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Actual", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("WorkDuration", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 80;
            }

            return IsGenericDurationAlias(name) ? 10 : 40;
        }

        private static string BuildDurationDiagnostics(
            IEnumerable<DurationCandidate> candidates,
            DurationCandidate dateCandidate,
            DurationInfo fallback)
        {
            // Lists every member candidate, then the date candidate, then the fallback, each as
            // name=days [source], joined by semicolons; with none at all the text is the <no
            // duration candidates> placeholder that AppendDiagnostics ignores.
            var parts = new List<string>();
            parts.AddRange((candidates ?? Enumerable.Empty<DurationCandidate>())
                .Select(candidate => candidate.Name + "=" + candidate.Days.ToString("G17", CultureInfo.InvariantCulture) + " [" + candidate.Source + "]"));
            if (dateCandidate != null)
            {
                parts.Add(dateCandidate.Name + "=" + dateCandidate.Days.ToString("G17", CultureInfo.InvariantCulture) + " [" + dateCandidate.Source + "]");
            }

            if (fallback != null)
            {
                parts.Add("fallback=" + fallback.Days.ToString("G17", CultureInfo.InvariantCulture) + " [" + fallback.Source + "]");
            }

            return parts.Count == 0 ? "<no duration candidates>" : string.Join("; ", parts);
        }

        private static string FormatDurationValue(object value)
        {
            // Numbers and dates are formatted invariantly, so 2.5 stays 2.5 even under a culture
            // with a decimal comma; null prints as <null>.
            if (value == null)
            {
                return "<null>";
            }

            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return value.ToString();
        }

        private static bool TryConvertDurationDays(object value, out double days)
        {
            // Accepts TimeSpan (total days, so 36 hours gives 1.5), the common numeric types and
            // text; only strictly positive results count, so zero and negative durations are
            // treated as absent. Other types go through their ToString text.
            days = 0;
            if (value == null)
            {
                return false;
            }

            switch (value)
            {
                case TimeSpan timeSpan:
                    days = timeSpan.TotalDays;
                    return days > 0;
                case double d:
                    days = d;
                    return days > 0;
                case float f:
                    days = f;
                    return days > 0;
                case decimal m:
                    days = (double)m;
                    return days > 0;
                case int i:
                    days = i;
                    return days > 0;
                case long l:
                    days = l;
                    return days > 0;
                case string text:
                    return TryParseDoubleText(text, out days) && days > 0;
            }

            return TryParseDoubleText(value.ToString(), out days) && days > 0;
        }

        private static bool TryParseDoubleText(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Spaces, including no-break spaces, are removed and commas become dots before an
            // invariant parse, so 1 234,5 gives 1234.5. If the whole text does not parse, the
            // first signed number in it is used: 12,5 days gives 12.5.
            var normalized = text
                .Replace('\u00A0', ' ')
                .Replace(" ", string.Empty)
                .Replace(',', '.');

            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            var match = System.Text.RegularExpressions.Regex.Match(normalized, @"[-+]?\d+(?:\.\d+)?");
            return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private WorkScheduleColumnType? GetColumnType(object column)
        {
            // A column's data type is read from the first data-type alias, then the second.
            var dataType = ReflectionHelper.GetMemberValue(column, ReflectionConstants.DataTypeAliases[0])
                           ?? ReflectionHelper.GetMemberValue(column, ReflectionConstants.DataTypeAliases[1]);
            return ParseColumnType(dataType);
        }

        private WorkScheduleColumnType? GetAttributeType(object attribute)
        {
            // An attribute's data type is read from the second data-type alias, then the third.
            var dataType = ReflectionHelper.GetMemberValue(attribute, ReflectionConstants.DataTypeAliases[1])
                           ?? ReflectionHelper.GetMemberValue(attribute, ReflectionConstants.DataTypeAliases[2]);
            return ParseColumnType(dataType);
        }

        private WorkScheduleColumnType? ParseColumnType(object dataType)
        {
            // Any text containing Date yields null, which keeps date columns out; text containing
            // Text yields Text; everything else, e.g. Real or Integer, yields Number. Blank or
            // missing yields null.
            var text = dataType?.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            if (text.IndexOf("Date", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return null;
            }

            return text.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0
                ? WorkScheduleColumnType.Text
                : WorkScheduleColumnType.Number;
        }
        private object ChooseAttributeType(Type enumType, WorkScheduleColumnType type)
        {
            // For an enum parameter, the first member name containing Text (for text columns) or
            // Real (for number columns) is chosen, else the enum's first name. For any other
            // parameter type a default instance is created.
            if (!enumType.IsEnum)
            {
                return Activator.CreateInstance(enumType);
            }

            var preferred = type == WorkScheduleColumnType.Text ? "Text" : "Real";
            var enumNames = Enum.GetNames(enumType);
            var name = enumNames.FirstOrDefault(n => n.IndexOf(preferred, StringComparison.OrdinalIgnoreCase) >= 0)
                       ?? enumNames.FirstOrDefault();
            return Enum.Parse(enumType, name);
        }

        /// <summary>
        /// One custom attribute reduced to the fields used here; Attribute keeps the original
        /// object, from which identifier and id arguments are later taken, and Type is null for
        /// date or unrecognised types.
        /// </summary>
        private sealed class CustomAttributeInfo
        {
            public object Attribute { get; set; }
            public string SysName { get; set; }
            public string Caption { get; set; }
            public string Uid { get; set; }
            public WorkScheduleColumnType? Type { get; set; }
        }

        /// <summary>
        /// Objects resolved together by ResolveWorkMgmtContext; any of them may be null.
        /// </summary>
        private sealed class WorkMgmtContext
        {
            public object Adapter { get; set; }
            public object WorkMgmtControl { get; set; }
            public object GanttChart { get; set; }
            public object View { get; set; }
            public object Model { get; set; }
            public object Project { get; set; }
        }

        /// <summary>
        /// Result of GetDurationInfo; Days starts at 1, so a result built without a duration still
        /// means one day.
        /// </summary>
        private sealed class DurationInfo
        {
            public double Days { get; set; } = 1d;
            public DateTime? Start { get; set; }
            public DateTime? End { get; set; }
            public string Source { get; set; }
            public string Diagnostics { get; set; }
        }

        /// <summary>
        /// One possible duration together with the member name it came from; Priority orders member
        /// candidates and Days breaks ties.
        /// </summary>
        private sealed class DurationCandidate
        {
            public string Name { get; set; }
            public double Days { get; set; }
            public string Source { get; set; }
            public int Priority { get; set; }
        }

        /// <summary>
        /// A column found on a table object: Index is its explicit or positional index used for
        /// cell lookup, and Key, index|normalized caption, de-duplicates it.
        /// </summary>
        private sealed class TableColumnInfo
        {
            public object Column { get; set; }
            public int Index { get; set; }
            public string Caption { get; set; }
            public string Key { get; set; }
        }

        private static WorkMgmtContext ResolveWorkMgmtContext(object mainForm)
        {
            // Each object has a chain of sources: the view comes from the control, then its Gantt
            // chart, then the form's mWorkGanttView; the model from the adapter's WorkModel, then
            // the view's Model, then mWorkMgmtModel. The project is derived last from adapter,
            // model and view.
            var adapter = ReflectionHelper.GetMemberValue(mainForm, "WorkMgmtAdapter");
            var workMgmtControl = GetWorkMgmtControl(mainForm);
            var workMgmtGantt = ReflectionHelper.GetMemberValue(workMgmtControl, "ganttChart1");
            var view = ReflectionHelper.GetMemberValue(workMgmtControl, "View")
                       ?? ReflectionHelper.GetMemberValue(workMgmtGantt, "View")
                       ?? ReflectionHelper.GetMemberValue(mainForm, "mWorkGanttView");
            var model = ReflectionHelper.GetMemberValue(adapter, "WorkModel")
                        ?? ReflectionHelper.GetMemberValue(view, "Model")
                        ?? ReflectionHelper.GetMemberValue(mainForm, "mWorkMgmtModel");
            return new WorkMgmtContext
            {
                Adapter = adapter,
                WorkMgmtControl = workMgmtControl,
                GanttChart = workMgmtGantt,
                View = view,
                Model = model,
                Project = GetCurrentProject(adapter, model, view)
            };
        }

        private static object GetCurrentProject(object adapter, object model, object view)
        {
            // Looks for a work project in this order: the view itself, the view's current item,
            // the adapter's current and selected work, then the model, each unwrapped and passed
            // to ExtractProject.
            foreach (var source in new[]
                     {
                         view,
                         ReflectionHelper.GetMemberValue(view, "CurrentItem"),
                         ReflectionHelper.GetMemberValue(adapter, "CurrentWork"),
                         ReflectionHelper.GetMemberValue(adapter, "SelectedWorkItem"),
                         model
                     })
            {
                var project = ExtractProject(ReflectionHelper.UnwrapOptionLike(source));
                if (project != null)
                {
                    return project;
                }
            }

            // Last resort: the first entry of the model's Projects that counts as a work project.
            return ReflectionHelper.AsEnumerable(ReflectionHelper.GetMemberValue(model, "Projects"))
                .Select(ReflectionHelper.UnwrapOptionLike)
                .FirstOrDefault(ReflectionHelper.IsWorkProject);
        }

        private static string GetProjectCaption(object project, object view)
        {
            var caption = ReflectionHelper.GetStringMember(project, ReflectionConstants.NameAliases)
                          ?? ReflectionHelper.GetStringMember(ReflectionHelper.GetMemberValue(view, "CurrentItem"), ReflectionConstants.NameAliases)
                          ?? project?.ToString();
            return string.IsNullOrWhiteSpace(caption) ? null : caption;
        }

        private static object ExtractProject(object source)
        {
            // Returns the source when it is a work project itself, otherwise the first
            // project-alias member of it that is one; no deeper search is made.
            if (source == null)
            {
                return null;
            }

            if (ReflectionHelper.IsWorkProject(source))
            {
                return source;
            }

            foreach (var alias in ReflectionConstants.ProjectAliases)
            {
                var project = ReflectionHelper.UnwrapOptionLike(ReflectionHelper.GetMemberValue(source, alias));
                if (ReflectionHelper.IsWorkProject(project))
                {
                    return project;
                }
            }

            return null;
        }
        private static object GetWorkMgmtControl(MainForm mainForm)
        {
            return GetWorkMgmtControl((object)mainForm);
        }

        private static object GetWorkMgmtControl(object mainForm)
        {
            // The inner workMgmtControl1 of the form's mWorkMgmtCtl3D is preferred when neither is
            // disposed or hidden. Otherwise the main form's control tree, then every open form, is
            // searched for a visible control with the work-management control's full type name,
            // and the first found is returned.
            var workMgmt = ReflectionHelper.GetMemberValue(mainForm, "mWorkMgmtCtl3D");
            if (!IsClosedOrHiddenControl(workMgmt))
            {
                var inner = ReflectionHelper.GetMemberValue(workMgmt, "workMgmtControl1");
                if (inner != null && !IsClosedOrHiddenControl(inner))
                {
                    return inner;
                }
            }

            var found = FindControlByTypeName(mainForm, "CADLib.Controls.WorkMgmt.WorkMgmtControl", true);
            if (found != null)
            {
                return found;
            }

            foreach (Form form in Application.OpenForms)
            {
                found = FindControlByTypeName(form, "CADLib.Controls.WorkMgmt.WorkMgmtControl", true);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static bool IsClosedOrHiddenControl(object control)
        {
            // IsDisposed, Disposing and Visible are read reflectively; only a bool true for the
            // first two or a bool false for Visible counts, so null and objects lacking these
            // members are treated as usable.
            if (control == null)
            {
                return false;
            }

            var isDisposed = ReflectionHelper.GetMemberValue(control, "IsDisposed");
            if (isDisposed is bool disposed && disposed)
            {
                return true;
            }

            var disposing = ReflectionHelper.GetMemberValue(control, "Disposing");
            if (disposing is bool d && d)
            {
                return true;
            }

            var visible = ReflectionHelper.GetMemberValue(control, "Visible");
            return visible is bool visibleValue && !visibleValue;
        }

        private static void RefreshControl(object control)
        {
            if (control == null)
            {
                return;
            }

            // Invalidate, Refresh and Update are attempted in that order, each through TryInvoke.
            foreach (var method in new[] { "Invalidate", "Refresh", "Update" })
            {
                ReflectionHelper.TryInvoke(control, method);
            }
        }

        private static void EnsureWorkDataLoaded(MainForm mainForm)
        {
            // Work data is loaded only when neither the form's mWorkMgmtModel nor the adapter's
            // WorkModel is set; loadWorkData is called directly, so an exception it throws reaches
            // the constructor wrapped in TargetInvocationException.
            if (ReflectionHelper.GetMemberValue(mainForm, "mWorkMgmtModel") != null
                || ReflectionHelper.GetMemberValue(ReflectionHelper.GetMemberValue(mainForm, "WorkMgmtAdapter"), "WorkModel") != null)
            {
                return;
            }

            var loadWorkData = mainForm.GetType().GetMethod("loadWorkData", InstanceMembers);
            loadWorkData?.Invoke(mainForm, null);
        }

        private static object FindControlByTypeName(object source, string typeName)
        {
            return FindControlByTypeName(source, typeName, false);
        }

        /// <summary>
        /// Depth-first search through Controls members by exact full type name. With
        /// requireVisible, a hidden or disposed child is skipped together with its whole subtree,
        /// and a hidden match is never returned.
        /// </summary>
        private static object FindControlByTypeName(object source, string typeName, bool requireVisible)
        {
            if (source == null)
            {
                return null;
            }

            if (source.GetType().FullName == typeName && (!requireVisible || !IsClosedOrHiddenControl(source)))
            {
                return source;
            }

            var children = ReflectionHelper.GetMemberValue(source, "Controls");
            foreach (var child in ReflectionHelper.AsEnumerable(children))
            {
                if (requireVisible && IsClosedOrHiddenControl(child))
                {
                    continue;
                }

                var nested = FindControlByTypeName(child, typeName, requireVisible);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private static object TryGetPropertyValue(object source, PropertyInfo property)
        {
            try
            {
                // Any exception from a getter becomes null, so one failing property does not stop
                // a scan over all members.
                return property.GetValue(source);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object TryGetFieldValue(object source, FieldInfo field)
        {
            try
            {
                // Any exception from reading the field becomes null, as for properties.
                return field.GetValue(source);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private object CreateCustomAttributeIdArgument(Type parameterType, CustomAttributeInfo attribute)
        {
            // Builds the identifier argument a host method expects. First choice is any member
            // value of the attribute object already of the parameter type, in reflection order
            // (properties, then fields); next the Uid parsed as a Guid, then the Uid text, each
            // adapted through TryCreateValue. Null means none fits.
            if (parameterType == null || attribute == null)
            {
                return null;
            }

            if (attribute.Attribute != null)
            {
                foreach (var value in EnumerateMemberValues(attribute.Attribute))
                {
                    if (value != null && parameterType.IsInstanceOfType(value))
                    {
                        return value;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(attribute.Uid) && Guid.TryParse(attribute.Uid, out var guid)
                && TryCreateValue(parameterType, guid, out var guidValue))
            {
                return guidValue;
            }

            return !string.IsNullOrWhiteSpace(attribute.Uid) && TryCreateValue(parameterType, attribute.Uid, out var stringValue)
                ? stringValue
                : null;
        }

        private static IEnumerable<object> EnumerateMemberValues(object source)
        {
            // Yields every non-indexed property value and then every field value, with null for
            // members that failed or are unset; the caller filters those out.
            var type = source.GetType();
            foreach (var property in type.GetProperties(InstanceMembers).Where(property => property.GetIndexParameters().Length == 0))
            {
                yield return TryGetPropertyValue(source, property);
            }

            foreach (var field in type.GetFields(InstanceMembers))
            {
                yield return TryGetFieldValue(source, field);
            }
        }

        private static bool TryCreateValue(Type targetType, object value, out object result)
        {
            // A value that already fits is returned as is; otherwise a one-parameter constructor
            // accepting it is tried, then a static implicit or explicit operator on targetType
            // returning targetType. Failing constructors and operators are skipped, so a Guid
            // becomes an id type only when that type offers such a constructor or operator.
            result = null;
            if (targetType.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }

            var constructors = targetType.GetConstructors(InstanceMembers)
                                    .Where(ctor => ctor.GetParameters().Length == 1
                                                   && ctor.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            foreach (var constructor in constructors)
            {
                try
                {
                    result = constructor.Invoke(new[] { value });
                    return true;
                }
                catch (Exception ex) when (ex is TargetInvocationException || ex is ArgumentException || ex is InvalidOperationException)
                {
                }
            }

            var conversions = targetType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                                  .Where(method => (method.Name == "op_Implicit" || method.Name == "op_Explicit")
                                                   && method.ReturnType == targetType
                                                   && method.GetParameters().Length == 1
                                                   && method.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            foreach (var conversion in conversions)
            {
                try
                {
                    result = conversion.Invoke(null, new[] { value });
                    return true;
                }
                catch (Exception ex) when (ex is TargetInvocationException || ex is ArgumentException || ex is InvalidOperationException)
                {
                }
            }

            return false;
        }
    }
}
