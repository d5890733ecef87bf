/*
 * Adds, removes and hides the custom numeric field named by ColumnKey in the CADLib works table,
 * and it reaches the host's model, project and grid controls only by reflection on member names.
 * AddColumn and RemoveColumn first build a WorkMgmtContext: they load work data if neither model
 * reference is set, then pick a project. They then look the field up through GetCustomAttribute
 * overloads or enumerated attribute lists and call whichever add or delete method the model
 * exposes. When no delete method succeeds, and always for RemoveSelectedColumn, the column is only
 * hidden in the grid. Hiding works through visibility methods, width writes and column-object
 * flags on both the works control and its gantt chart. Each public method shows the wait cursor
 * and restores it in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CSProject3D;
using Serilog;

namespace CadLib5dPlugin.Works
{
    /// <summary>
    /// Управляет кастомным полем "Оценочная стоимость" в штатном модуле "Работы" CADLib.
    /// </summary>
    internal static class WorkTableColumnManager
    {
        /// <summary>
        /// System name of the field, passed as the second AddCustomAttribute argument and matched
        /// case-insensitively against attribute names and column headers.
        /// </summary>
        private const string ColumnKey = "WORK_5D_ESTIMATED_COST";
        /// <summary>
        /// Display caption passed as the fourth AddCustomAttribute argument; it counts as a second
        /// name for the same field when searching, removing or hiding.
        /// </summary>
        private const string ColumnCaption = "Оценочная стоимость";
        /// <summary>
        /// Another name AddColumn looks up and deletes before adding; RemoveColumn and the hide
        /// fallback accept it as well.
        /// </summary>
        private const string LegacyColumnCaption = "0";

        /// <summary>
        /// Выбирает проект "Работы", доходит до WorkMgmtModel и добавляет кастомное поле,
        /// после чего обновляет штатную таблицу CADLib, чтобы колонка появилась сразу.
        /// </summary>
        public static bool AddColumn(MainForm mainForm)
        {
            // The cursor is saved before any reflection work so that the finally block restores it
            // even when a lookup or an invoked host method throws.
            var previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                var workMgmt = GetWorkMgmtContext(mainForm);
                // The field with the LegacyColumnCaption name is removed first, so the later
                // existence check only ever sees the ColumnKey or ColumnCaption names.
                var legacyAttribute = FindCustomAttribute(workMgmt.Model, workMgmt.Project, LegacyColumnCaption);
                if (legacyAttribute != null)
                {
                    // The result is ignored: if nothing removes that field, adding the new field
                    // still goes ahead.
                    TryInvokeCustomAttributeRemove(workMgmt.Model, workMgmt.Project, legacyAttribute);
                }

                // A field already present is not added twice; the method only makes its grid
                // column visible again, and the return value then reports whether any column
                // member was changed, not whether the field exists.
                var existingAttribute = FindCustomAttribute(workMgmt.Model, workMgmt.Project, ColumnKey, ColumnCaption);
                if (existingAttribute != null)
                {
                    RefreshWorksView(mainForm);
                    return ShowVisibleWorkColumn(mainForm, ColumnKey, ColumnCaption);
                }

                // The overload is picked by shape, not by exact signature: four parameters, the
                // first able to take the current project object, the second a string for the key.
                // The third and fourth parameter types are not checked here.
                MethodInfo addAttributeMethod = workMgmt.Model.GetType()
                    .GetMethods(InstanceMembers)
                    .FirstOrDefault(method => method.Name == "AddCustomAttribute"
                        && method.GetParameters().Length == 4
                        && method.GetParameters()[0].ParameterType.IsInstanceOfType(workMgmt.Project)
                        && method.GetParameters()[1].ParameterType == typeof(string));

                if (addAttributeMethod == null)
                {
                    // Thrown inside try, so the cursor is still restored by finally.
                    throw new System.InvalidOperationException("В CADLib не найден метод WorkMgmtModel.AddCustomAttribute.");
                }

                // The third parameter is taken to be the field's data type;
                // ChooseNumericAttributeType picks a numeric member if it is an enum. Exceptions
                // from Invoke are not caught and reach the caller wrapped in
                // TargetInvocationException.
                var dataType = ChooseNumericAttributeType(addAttributeMethod.GetParameters()[2].ParameterType);
                var invokeResult = addAttributeMethod.Invoke(workMgmt.Model, new[]
                {
                    workMgmt.Project,
                    ColumnKey,
                    dataType,
                    ColumnCaption
                });

                // The view is refreshed before the result is read, so the grid is reloaded even
                // when the host reports failure.
                RefreshWorksView(mainForm);

                // A void method gives no result to inspect, so reaching this point without an
                // exception counts as success.
                if (addAttributeMethod.ReturnType == typeof(void))
                {
                    return true;
                }

                // A bool result is taken as is; any other result is read as a number, so an id
                // such as 7 gives true and 0 or -1 gives false.
                return invokeResult is bool boolResult
                    ? boolResult
                    : ReflectionHelper.ToInt(invokeResult) > 0;
            }
            finally
            {
                Cursor.Current = previousCursor;
            }
        }

        /// <summary>
        /// Пробует удалить поле существующими методами CADLib. Если в сборке метода нет,
        /// скрывает одноимённую колонку только в штатной таблице.
        /// </summary>
        public static bool RemoveColumn(MainForm mainForm)
        {
            // The wait cursor is shown here and always restored in finally, whichever removal path
            // returns.
            var previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                var workMgmt = GetWorkMgmtContext(mainForm);
                // First attempt: delete methods are called with a name string only, trying
                // ColumnKey, then ColumnCaption, then LegacyColumnCaption, and the first that
                // reports success wins. Methods that need an attribute object or a positive int id
                // are skipped on this pass.
                if (TryInvokeCustomAttributeRemove(workMgmt.Model, workMgmt.Project, ColumnKey, ColumnCaption, LegacyColumnCaption))
                {
                    RefreshWorksView(mainForm);
                    return true;
                }

                // Second attempt: the attribute is searched for, so that delete overloads taking
                // the attribute object or its id can be filled.
                var attribute = FindCustomAttribute(workMgmt.Model, workMgmt.Project, ColumnKey, ColumnCaption, LegacyColumnCaption);
                if (attribute == null)
                {
                    RefreshWorksView(mainForm);
                    // No field by any of the three names was found, so there is nothing to delete
                    // or hide and false is returned after the refresh.
                    return false;
                }

                if (TryInvokeCustomAttributeRemove(workMgmt.Model, workMgmt.Project, attribute))
                {
                    RefreshWorksView(mainForm);
                    return true;
                }

                // Last resort: the model offers no delete method that succeeds, so the column is
                // only hidden in the grid and the field stays in the model.
                return HideVisibleWorkColumn(mainForm, ColumnKey, ColumnCaption, LegacyColumnCaption);
            }
            finally
            {
                Cursor.Current = previousCursor;
            }
        }

        /// <summary>
        /// Скрывает столбец, выбранный пользователем в штатной таблице CADLib.
        /// </summary>
        public static string RemoveSelectedColumn(MainForm mainForm)
        {
            // Checked before the cursor is changed, so a null form never touches the cursor.
            if (mainForm == null)
            {
                throw new System.ArgumentNullException(nameof(mainForm));
            }

            var previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                var workMgmtControl = GetWorkMgmtControl(mainForm);
                var gantt = ReflectionHelper.GetMemberValue(workMgmtControl, "ganttChart1");
                // The gantt chart is asked first; the works control is used only when the chart
                // yields no selected cell.
                var columnIndex = GetSelectedColumnIndex(gantt) ?? GetSelectedColumnIndex(workMgmtControl);
                // A negative index is rejected along with a missing one, so the index is always 0
                // or more in the lookups below.
                if (!columnIndex.HasValue || columnIndex.Value < 0)
                {
                    throw new System.InvalidOperationException("Не удалось определить выбранную ячейку. Сначала щёлкните любую ячейку колонки в окне «Просмотр работ».");
                }

                // The caption is read only for the returned value and the error message; when
                // neither root yields a header, a 1-based label is made, so index 2 becomes "#3".
                string columnCaption = GetColumnCaptionByIndex(gantt, columnIndex.Value)
                    ?? GetColumnCaptionByIndex(workMgmtControl, columnIndex.Value)
                    ?? $"#{columnIndex.Value + 1}";
                // The non-short-circuit | makes sure both the chart and the control are changed
                // even when the first already reports success.
                bool hidden = TrySetColumnByIndex(gantt, columnIndex.Value, false)
                    | TrySetColumnByIndex(workMgmtControl, columnIndex.Value, false);

                // Both roots are redrawn before the error check, so a partial change is still
                // shown.
                RefreshControl(gantt);
                RefreshControl(workMgmtControl);

                if (!hidden)
                {
                    // Reached only when neither root changed anything; the index-based changes are
                    // not undone.
                    throw new System.InvalidOperationException($"Не удалось скрыть выбранную колонку \"{columnCaption}\". CADLib не отдала доступ к настройкам этой колонки.");
                }

                return columnCaption;
            }
            finally
            {
                Cursor.Current = previousCursor;
            }
        }

        /// <summary>
        /// Used by AddColumn and RemoveColumn to find the model and project they operate on; any
        /// failure throws InvalidOperationException, and this happens inside their try blocks.
        /// </summary>
        private static WorkMgmtContext GetWorkMgmtContext(MainForm mainForm)
        {
            if (mainForm == null)
            {
                throw new System.ArgumentNullException(nameof(mainForm));
            }

            // Data is loaded before the model is read, because both model references below may
            // stay unset until loadWorkData runs.
            EnsureWorkDataLoaded(mainForm);

            object adapter = ReflectionHelper.GetMemberValue(mainForm, "WorkMgmtAdapter");
            // The adapter's WorkModel is preferred; the form's own mWorkMgmtModel field is used
            // only when the adapter gives null.
            object model = ReflectionHelper.GetMemberValue(adapter, "WorkModel")
                ?? ReflectionHelper.GetMemberValue(mainForm, "mWorkMgmtModel");
            if (model == null)
            {
                throw new System.InvalidOperationException("Не удалось получить модель штатного модуля CADLib «Работы».");
            }

            object project = GetCurrentProject(mainForm, adapter, model);
            if (project == null)
            {
                throw new System.InvalidOperationException("Не удалось найти текущий проект в штатном модуле CADLib «Работы».");
            }

            return new WorkMgmtContext(model, project);
        }

        private static void EnsureWorkDataLoaded(MainForm mainForm)
        {
            // Either model reference being set counts as loaded, and in that case loadWorkData is
            // not called again.
            if (ReflectionHelper.GetMemberValue(mainForm, "mWorkMgmtModel") != null
                || ReflectionHelper.GetMemberValue(
                    ReflectionHelper.GetMemberValue(mainForm, "WorkMgmtAdapter"),
                    "WorkModel") != null)
            {
                return;
            }

            // If the form has no loadWorkData method, nothing happens, and GetWorkMgmtContext
            // later throws because the model is still null.
            mainForm.GetType()
                .GetMethod("loadWorkData", InstanceMembers)
                ?.Invoke(mainForm, null);
        }

        /// <summary>
        /// Returns the project shown or selected in the works view when one can be found, otherwise
        /// the first project of the model, or null when the model lists none.
        /// </summary>
        private static object GetCurrentProject(MainForm mainForm, object adapter, object model)
        {
            // Order is priority: the gantt view first, then the adapter's current and selected
            // work items, and the model itself last; the first candidate that yields a project
            // wins.
            object[] candidates =
            {
                ReflectionHelper.GetMemberValue(mainForm, "mWorkGanttView"),
                ReflectionHelper.GetMemberValue(adapter, "CurrentWork"),
                ReflectionHelper.GetMemberValue(adapter, "SelectedWorkItem"),
                model
            };

            foreach (object candidate in candidates)
            {
                object project = ExtractProject(ReflectionHelper.UnwrapOptionLike(candidate));
                if (project != null)
                {
                    return project;
                }
            }

            // Если выбранный вид недоступен, берётся первый проект модели.
            return GetFirstProject(model);
        }

        /// <summary>
        /// Accepts either a project object itself or an object that holds one under one of the
        /// ProjectAliases member names; the first alias that holds a project wins.
        /// </summary>
        private static object ExtractProject(object source)
        {
            if (source == null)
            {
                return null;
            }

            if (ReflectionHelper.IsWorkProject(source))
            {
                return source;
            }

            foreach (string alias in ReflectionConstants.ProjectAliases)
            {
                object value = ReflectionHelper.UnwrapOptionLike(ReflectionHelper.GetMemberValue(source, alias));
                if (ReflectionHelper.IsWorkProject(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the model's Projects member in order and returns the first item that, once
        /// unwrapped, is a work project.
        /// </summary>
        private static object GetFirstProject(object model)
        {
            foreach (object project in ReflectionHelper.AsEnumerable(ReflectionHelper.GetMemberValue(model, "Projects")))
            {
                object normalized = ReflectionHelper.UnwrapOptionLike(project);
                if (ReflectionHelper.IsWorkProject(normalized))
                {
                    return normalized;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks the field up by any of the given names. The model's GetCustomAttribute overloads
        /// are tried first, then every attribute listed on the project or model. It returns null
        /// when neither finds a name match.
        /// </summary>
        private static CustomAttributeInfo FindCustomAttribute(object model, object project, params string[] aliases)
        {
            var byGetter = TryGetCustomAttribute(model, project, aliases);
            if (byGetter != null)
            {
                return byGetter;
            }

            foreach (object candidate in EnumerateCustomAttributes(model, project))
            {
                // The returned alias is the string as found on the attribute, in its own casing,
                // since the match ignores case.
                string alias = GetMatchingAlias(candidate, aliases);
                if (!MatchesAlias(alias, aliases))
                {
                    continue;
                }

                // The id comes from the first non-null of the two WorkIdAliases members and then
                // AttributeId, so an attribute that has only AttributeId still yields its id.
                int id = ReflectionHelper.ToInt(
                    ReflectionHelper.GetMemberValue(candidate, ReflectionConstants.WorkIdAliases[0])
                    ?? ReflectionHelper.GetMemberValue(candidate, ReflectionConstants.WorkIdAliases[1])
                    ?? ReflectionHelper.GetMemberValue(candidate, "AttributeId"));

                return new CustomAttributeInfo(candidate, id, alias);
            }

            return null;
        }

        /// <summary>
        /// Only names are compared (an attribute's system name and caption, a column's header), so
        /// another text member equal to an alias, a default value say, is no match.
        /// </summary>
        private static string GetMatchingAlias(object source, params string[] aliases)
        {
            // Names are tried in this order: system-name members, then caption members, then
            // column-header members. Each member's value is expanded into strings by
            // EnumerateStringValues, so a nested object's string members count as well.
            foreach (string value in ReflectionConstants.SysNameAliases.Concat(ReflectionConstants.CaptionAliases)
                         .Concat(ReflectionConstants.ColumnHeaderAliases)
                         .SelectMany(name => EnumerateStringValues(ReflectionHelper.GetMemberValue(source, name))))
            {
                if (MatchesAlias(value, aliases))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls every GetCustomAttribute overload once for each non-blank alias. An overload is
        /// skipped when its parameters cannot be filled from the project and the alias, and also
        /// when its result is null.
        /// </summary>
        private static CustomAttributeInfo TryGetCustomAttribute(object model, object project, params string[] aliases)
        {
            foreach (MethodInfo method in model.GetType()
                .GetMethods(InstanceMembers)
                .Where(method => method.Name == "GetCustomAttribute"))
            {
                foreach (string alias in aliases.Where(alias => !string.IsNullOrWhiteSpace(alias)))
                {
                    // No attribute object or id is known yet, so only project-typed and string
                    // parameters can be filled; an overload with an int or other value-type
                    // parameter is skipped.
                    object[] arguments = TryCreateArguments(method, project, null, alias);
                    if (arguments == null)
                    {
                        continue;
                    }

                    object result = ReflectionHelper.TryInvoke(method, model, arguments);
                    if (result == null)
                    {
                        continue;
                    }

                    // An int result above zero is taken as the attribute id itself; no attribute
                    // object is kept, and the queried alias becomes the caption.
                    if (result is int id && id > 0)
                    {
                        return new CustomAttributeInfo(null, id, alias);
                    }

                    // An object result is accepted only when one of its name members equals an
                    // alias, so an unrelated object returned by the host is not mistaken for the
                    // field.
                    string attributeCaption = GetMatchingAlias(result, aliases);
                    if (MatchesAlias(attributeCaption, aliases))
                    {
                        int attributeId = ReflectionHelper.ToInt(
                            ReflectionHelper.GetMemberValue(result, ReflectionConstants.WorkIdAliases[0])
                            ?? ReflectionHelper.GetMemberValue(result, ReflectionConstants.WorkIdAliases[1])
                            ?? ReflectionHelper.GetMemberValue(result, "AttributeId"));

                        return new CustomAttributeInfo(result, attributeId, attributeCaption);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Blank values never match, and case is ignored, so "work_5d_estimated_cost" matches
        /// ColumnKey.
        /// </summary>
        private static bool MatchesAlias(string value, params string[] aliases)
        {
            return !string.IsNullOrWhiteSpace(value)
                && aliases.Any(alias => string.Equals(value, alias, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lazy sequence, so FindCustomAttribute stops at the first match without calling the
        /// remaining getter methods. The same attribute may be yielded more than once when several
        /// sources list it.
        /// </summary>
        private static IEnumerable<object> EnumerateCustomAttributes(object model, object project)
        {
            // Атрибуты ищутся и в проекте, и в модели, а затем через методы GetCustomAttributes.
            foreach (object source in new[] { project, model })
            {
                foreach (string alias in ReflectionConstants.CustomAttrAliases)
                {
                    foreach (object item in ReflectionHelper.AsEnumerable(ReflectionHelper.GetMemberValue(source, alias)))
                    {
                        yield return item;
                    }
                }
            }

            foreach (MethodInfo method in model.GetType()
                .GetMethods(InstanceMembers)
                .Where(method => method.Name == "GetCustomAttributes"))
            {
                // With no attribute and no caption, string and other class parameters receive
                // null, while any value-type parameter makes the overload skipped.
                object[] arguments = TryCreateArguments(method, project, null, null);
                if (arguments == null)
                {
                    continue;
                }

                foreach (object item in ReflectionHelper.AsEnumerable(ReflectionHelper.TryInvoke(method, model, arguments)))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Tries each non-blank name in turn, as an attribute with no object and id 0, so only
        /// delete overloads that take project-typed or string parameters (and reference-type
        /// parameters that get null) can be called.
        /// </summary>
        private static bool TryInvokeCustomAttributeRemove(object model, object project, params string[] aliases)
        {
            foreach (string alias in aliases.Where(alias => !string.IsNullOrWhiteSpace(alias)))
            {
                // Id 0 keeps int parameters from being filled, since TryCreateArgument only passes
                // ids above zero.
                var fallbackAttribute = new CustomAttributeInfo(null, 0, alias);
                if (TryInvokeCustomAttributeRemove(model, project, fallbackAttribute))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calls every delete-like method the model has, in the order reflection lists them, until
        /// one reports success; false when none does.
        /// </summary>
        private static bool TryInvokeCustomAttributeRemove(object model, object project, CustomAttributeInfo attribute)
        {
            // Names are compared ignoring case, so a host method named deleteCustomAttribute is
            // found too.
            var methodNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "DeleteCustomAttribute",
                "RemoveCustomAttribute",
                "DeleteCustomAttr",
                "RemoveCustomAttr",
                "DeleteAttribute",
                "RemoveAttribute"
            };

            foreach (MethodInfo method in model.GetType()
                .GetMethods(InstanceMembers)
                .Where(method => methodNames.Contains(method.Name)))
            {
                // The caption doubles as the string argument, so a method taking (project, string)
                // receives the field's name.
                object[] arguments = TryCreateArguments(method, project, attribute, attribute.Caption);
                if (arguments == null)
                {
                    continue;
                }

                object result;
                try
                {
                    result = method.Invoke(model, arguments);
                }
                catch (System.Exception)
                {
                    // A method that throws has not removed the field: the next candidate is tried.
                    continue;
                }

                // A bool result of false means the host declined, and the next candidate method is
                // tried.
                if (method.ReturnType == typeof(bool))
                {
                    if (result is bool success && success)
                    {
                        return true;
                    }

                    continue;
                }

                // A method that does not return bool counts as success once it is called without
                // throwing. The return value is not examined.
                return true;
            }

            return false;
        }

        private static bool HideVisibleWorkColumn(MainForm mainForm, params string[] aliases)
        {
            // Works on the control and its gantt chart, as RemoveSelectedColumn does, but selects
            // columns by name instead of by index.
            var workMgmtControl = GetWorkMgmtControl(mainForm);
            var gantt = ReflectionHelper.GetMemberValue(workMgmtControl, "ganttChart1");

            // The non-short-circuit | makes sure both roots are processed; the result is true if
            // either had a matching column whose visibility or width member was written.
            bool changed = TrySetColumnVisibility(workMgmtControl, false, aliases)
                | TrySetColumnVisibility(gantt, false, aliases);

            RefreshControl(gantt);
            RefreshControl(workMgmtControl);

            return changed;
        }

        /// <summary>
        /// Same path as HideVisibleWorkColumn with visible set to true, which also writes width 140
        /// to matching columns.
        /// </summary>
        private static bool ShowVisibleWorkColumn(MainForm mainForm, params string[] aliases)
        {
            var workMgmtControl = GetWorkMgmtControl(mainForm);
            var gantt = ReflectionHelper.GetMemberValue(workMgmtControl, "ganttChart1");

            bool changed = TrySetColumnVisibility(workMgmtControl, true, aliases)
                | TrySetColumnVisibility(gantt, true, aliases);

            RefreshControl(gantt);
            RefreshControl(workMgmtControl);

            return changed;
        }

        /// <summary>
        /// Reads each CellLocationAliases member of the root in order and returns the first column
        /// index it can extract, or null.
        /// </summary>
        private static int? GetSelectedColumnIndex(object root)
        {
            if (root == null)
            {
                return null;
            }

            foreach (string alias in ReflectionConstants.CellLocationAliases)
            {
                int? columnIndex = ExtractColumnIndex(ReflectionHelper.GetMemberValue(root, alias));
                if (columnIndex.HasValue)
                {
                    return columnIndex;
                }
            }

            return null;
        }

        /// <summary>
        /// A cell may be an index itself, a wrapper around one, or an object with a CurrentCell
        /// member; the CurrentCell path is followed first.
        /// </summary>
        private static int? ExtractColumnIndex(object cell)
        {
            cell = ReflectionHelper.UnwrapOptionLike(cell);
            if (cell == null)
            {
                return null;
            }

            int? nestedColumnIndex = ExtractColumnIndex(ReflectionHelper.GetMemberValue(cell, "CurrentCell"));
            if (nestedColumnIndex.HasValue)
            {
                return nestedColumnIndex;
            }

            // A raw int is used as the index directly, and a negative value such as -1 counts as
            // no selection.
            if (cell is int directIndex)
            {
                return directIndex >= 0 ? (int?)directIndex : null;
            }

            foreach (string alias in ReflectionConstants.ColumnIndexAliases)
            {
                // Any value Convert.ToInt32 accepts is used, so a long 3 gives 3; negative values
                // are passed over so the next alias can be tried.
                if (TryConvertToInt(ReflectionHelper.GetMemberValue(cell, alias), out int value) && value >= 0)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first non-blank header among the column candidates at that index, or null
        /// when none has one.
        /// </summary>
        private static string GetColumnCaptionByIndex(object root, int columnIndex)
        {
            foreach (object column in EnumerateColumnCandidates(root, columnIndex))
            {
                string caption = ReflectionHelper.GetStringMember(column, ReflectionConstants.ColumnHeaderAliases);
                if (!string.IsNullOrWhiteSpace(caption))
                {
                    return caption;
                }
            }

            return null;
        }

        /// <summary>
        /// Three independent strategies run in turn, and any single success, including the
        /// AutoSizeColumns write, makes the result true.
        /// </summary>
        private static bool TrySetColumnByIndex(object root, int columnIndex, bool visible)
        {
            bool changed = TryInvokeColumnVisibilityMethod(root, columnIndex, visible);
            // AutoSizeColumns is set to false whatever the value of visible.
            changed |= TrySetBoolMember(root, "AutoSizeColumns", false);
            // Width 0 hides the column; when visible is true, 140 is written instead.
            changed |= TrySetColumnWidthByIndex(root, columnIndex, visible ? 140 : 0);

            foreach (object column in EnumerateColumnCandidates(root, columnIndex))
            {
                changed |= TrySetColumnObjectVisibility(column, visible);
            }

            return changed;
        }

        /// <summary>
        /// Every non-indexed property and field whose name contains "Column" (ignoring case) is
        /// tried as a per-column width store; the result is true if at least one of them accepted
        /// the width.
        /// </summary>
        private static bool TrySetColumnWidthByIndex(object root, int columnIndex, int width)
        {
            if (root == null)
            {
                return false;
            }

            bool changed = false;
            var type = root.GetType();

            foreach (PropertyInfo property in type.GetProperties(InstanceMembers))
            {
                if (property.GetIndexParameters().Length != 0 || property.Name.IndexOf("Column", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                changed |= TrySetIndexedWidth(TryGetPropertyValue(root, property), columnIndex, width);
            }

            foreach (FieldInfo field in type.GetFields(InstanceMembers))
            {
                if (field.Name.IndexOf("Column", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                changed |= TrySetIndexedWidth(TryGetFieldValue(root, field), columnIndex, width);
            }

            return changed;
        }

        /// <summary>
        /// Strings are skipped first because they are enumerable and indexable but never hold
        /// widths.
        /// </summary>
        private static bool TrySetIndexedWidth(object value, int columnIndex, int width)
        {
            if (value == null || value is string)
            {
                return false;
            }

            // Only an int[] long enough is written; for columnIndex 2 and an array of length 3,
            // element 2 becomes the width.
            if (value is System.Array array && columnIndex < array.Length && array.GetType().GetElementType() == typeof(int))
            {
                array.SetValue(width, columnIndex);
                return true;
            }

            // An IList is written only when its slot at the index already holds an int, so lists
            // of column objects are left alone.
            if (value is System.Collections.IList list && columnIndex < list.Count && list[columnIndex] is int)
            {
                list[columnIndex] = width;
                return true;
            }

            return TrySetDefaultIndexedProperty(value, columnIndex, width);
        }

        /// <summary>
        /// Falls back to the first writable indexer that takes one int and holds an int; set errors
        /// are logged only when diagnostic logging is on, and they give false.
        /// </summary>
        private static bool TrySetDefaultIndexedProperty(object value, int columnIndex, int width)
        {
            PropertyInfo indexedProperty = value.GetType()
                .GetProperties(InstanceMembers)
                .FirstOrDefault(property => property.GetIndexParameters().Length == 1
                    && property.GetIndexParameters()[0].ParameterType == typeof(int)
                    && property.PropertyType == typeof(int)
                    && property.CanWrite);

            if (indexedProperty == null)
            {
                return false;
            }

            try
            {
                indexedProperty.SetValue(value, width, new object[] { columnIndex });
                return true;
            }
            catch (System.Exception ex) when (ex is TargetInvocationException || ex is System.ArgumentException || ex is System.InvalidOperationException)
            {
                if (Settings.XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Debug(ex, "Не удалось записать ширину выбранной колонки WorkMgmt");
                return false;
            }
        }

        /// <summary>
        /// Every matching method on the root is called, not just the first. The result of TryInvoke
        /// is not examined, so changed becomes true once any matching method could be given
        /// arguments.
        /// </summary>
        private static bool TryInvokeColumnVisibilityMethod(object root, int columnIndex, bool visible)
        {
            if (root == null)
            {
                return false;
            }

            bool changed = false;
            foreach (MethodInfo method in root.GetType().GetMethods(InstanceMembers))
            {
                if (!IsColumnVisibilityMethod(method.Name, visible))
                {
                    continue;
                }

                object[] arguments = CreateColumnVisibilityArguments(method, columnIndex, visible);
                if (arguments == null)
                {
                    continue;
                }

                ReflectionHelper.TryInvoke(method, root, arguments);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Both directions share SetColumnVisible, SetColumnVisibility and SetColumnWidth; only
        /// ShowColumn or HideColumn depends on the direction.
        /// </summary>
        private static bool IsColumnVisibilityMethod(string methodName, bool visible)
        {
            if (visible)
            {
                return methodName.Equals("ShowColumn", System.StringComparison.OrdinalIgnoreCase)
                    || methodName.Equals("SetColumnVisible", System.StringComparison.OrdinalIgnoreCase)
                    || methodName.Equals("SetColumnVisibility", System.StringComparison.OrdinalIgnoreCase)
                    || methodName.Equals("SetColumnWidth", System.StringComparison.OrdinalIgnoreCase);
            }

            return methodName.Equals("HideColumn", System.StringComparison.OrdinalIgnoreCase)
                || methodName.Equals("SetColumnVisible", System.StringComparison.OrdinalIgnoreCase)
                || methodName.Equals("SetColumnVisibility", System.StringComparison.OrdinalIgnoreCase)
                || methodName.Equals("SetColumnWidth", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only methods with one or two int or bool parameters qualify. For example,
        /// HideColumn(int) gets (index), SetColumnVisible(int, bool) gets (index, false) and
        /// SetColumnWidth(int, int) gets (index, 0) when hiding.
        /// </summary>
        private static object[] CreateColumnVisibilityArguments(MethodInfo method, int columnIndex, bool visible)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 0 || parameters.Length > 2)
            {
                return null;
            }

            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameterType = parameters[i].ParameterType;
                if (parameterType == typeof(int))
                {
                    // An int in the first position is the column index; an int in the second
                    // position is the width, 140 when showing and 0 when hiding.
                    arguments[i] = i == 0 ? columnIndex : visible ? 140 : 0;
                }
                else if (parameterType == typeof(bool))
                {
                    arguments[i] = visible;
                }
                else
                {
                    return null;
                }
            }

            return arguments;
        }

        /// <summary>
        /// Yields the objects that may describe the column at this index, taken from every member
        /// of the root whose name contains "Column".
        /// </summary>
        private static IEnumerable<object> EnumerateColumnCandidates(object root, int columnIndex)
        {
            foreach (object column in TryGetMatchingColumnsFromObject(root, columnIndex))
            {
                yield return column;
            }
        }

        private static IEnumerable<object> TryGetMatchingColumnsFromObject(object source, int columnIndex)
        {
            if (source == null)
            {
                yield break;
            }

            var type = source.GetType();

            foreach (PropertyInfo property in type.GetProperties(InstanceMembers))
            {
                if (property.GetIndexParameters().Length != 0 || property.Name.IndexOf("Column", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                foreach (object column in TryGetMatchingColumnsFromValue(TryGetPropertyValue(source, property), columnIndex))
                {
                    yield return column;
                }
            }

            foreach (FieldInfo field in type.GetFields(InstanceMembers))
            {
                if (field.Name.IndexOf("Column", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                foreach (object column in TryGetMatchingColumnsFromValue(TryGetFieldValue(source, field), columnIndex))
                {
                    yield return column;
                }
            }
        }

        /// <summary>
        /// Yields the column at the index from a list and any item whose position or index member
        /// equals the index, so the same object can be yielded twice.
        /// </summary>
        private static IEnumerable<object> TryGetMatchingColumnsFromValue(object value, int columnIndex)
        {
            if (value == null || value is string)
            {
                yield break;
            }

            if (value is System.Collections.IList list && columnIndex < list.Count)
            {
                object byIndex = list[columnIndex];
                if (byIndex != null)
                {
                    yield return byIndex;
                }
            }

            // The ordinal counts null and string items too, so positions stay aligned with list
            // indices.
            int ordinal = 0;
            foreach (object item in ReflectionHelper.AsEnumerable(value))
            {
                if (item is string || item == null)
                {
                    ordinal++;
                    continue;
                }

                // Если модель формы использует стабильный индекс, найдём его явно.
                if (ordinal == columnIndex || MatchesColumnIndex(item, columnIndex))
                {
                    yield return item;
                }

                ordinal++;
            }
        }

        private static bool MatchesColumnIndex(object column, int columnIndex)
        {
            foreach (string alias in ReflectionConstants.ColumnIndexAliases)
            {
                if (TryConvertToInt(ReflectionHelper.GetMemberValue(column, alias), out int value) && value == columnIndex)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes every visibility alias the column has, then its width. Aliases containing
        /// "Hidden" (case-sensitive) get the inverse, so hiding sets Visible to false and a
        /// Hidden-type flag to true.
        /// </summary>
        private static bool TrySetColumnObjectVisibility(object column, bool visible)
        {
            bool changed = false;
            foreach (string alias in ReflectionConstants.VisibilityAliases)
            {
                if (alias.Contains("Hidden"))
                {
                    changed |= TrySetBoolMember(column, alias, !visible);
                    continue;
                }

                changed |= TrySetBoolMember(column, alias, visible);
            }

            changed |= TrySetWidth(column, visible ? 140 : 0);
            return changed;
        }

        /// <summary>
        /// True if at least one column on the root whose name matches an alias had any visibility
        /// or width member written.
        /// </summary>
        private static bool TrySetColumnVisibility(object root, bool visible, params string[] aliases)
        {
            bool changed = false;
            foreach (object column in EnumerateColumnCandidates(root, aliases))
            {
                changed |= TrySetColumnObjectVisibility(column, visible);
            }

            return changed;
        }

        private static IEnumerable<object> EnumerateColumnCandidates(object root, params string[] aliases)
        {
            foreach (object column in TryGetColumnObjects(root))
            {
                // A column matches when one of its names equals an alias.
                if (GetMatchingAlias(column, aliases) != null)
                {
                    yield return column;
                }
            }
        }

        /// <summary>
        /// Yields every item of every non-indexed property and field whose name contains "Column",
        /// with no filtering; callers select by name or index.
        /// </summary>
        private static IEnumerable<object> TryGetColumnObjects(object source)
        {
            if (source == null)
            {
                yield break;
            }

            var type = source.GetType();
            foreach (PropertyInfo property in type.GetProperties(InstanceMembers))
            {
                if (property.GetIndexParameters().Length != 0 || property.Name.IndexOf("Column", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                foreach (object column in ReflectionHelper.AsEnumerable(TryGetPropertyValue(source, property)))
                {
                    yield return column;
                }
            }

            foreach (FieldInfo field in type.GetFields(InstanceMembers))
            {
                if (field.Name.IndexOf("Column", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                foreach (object column in ReflectionHelper.AsEnumerable(TryGetFieldValue(source, field)))
                {
                    yield return column;
                }
            }
        }

        private static bool TrySetBoolMember(object source, string memberName, bool value)
        {
            return TrySetMember(source, memberName, typeof(bool), value);
        }

        /// <summary>
        /// Every width alias the object has is written, not just the first, and the result is true
        /// if any write succeeded.
        /// </summary>
        private static bool TrySetWidth(object source, int width)
        {
            bool changed = false;
            foreach (string alias in ReflectionConstants.ColumnWidthAliases)
            {
                changed |= TrySetMember(source, alias, typeof(int), width);
            }

            return changed;
        }

        /// <summary>
        /// A property is tried first; if none fits or writing it throws a handled exception, a
        /// matching non-readonly field is tried. Both must have exactly valueType, and names are
        /// compared ignoring case.
        /// </summary>
        private static bool TrySetMember(object source, string memberName, System.Type valueType, object value)
        {
            if (source == null)
            {
                return false;
            }

            var type = source.GetType();
            PropertyInfo property = type.GetProperties(InstanceMembers)
                .FirstOrDefault(item => item.GetIndexParameters().Length == 0
                    && item.CanWrite
                    && item.PropertyType == valueType
                    && System.String.Equals(item.Name, memberName, System.StringComparison.OrdinalIgnoreCase));

            if (property != null)
            {
                try
                {
                    property.SetValue(source, value);
                    return true;
                }
                catch (System.Exception ex) when (ex is TargetInvocationException || ex is System.ArgumentException || ex is System.InvalidOperationException)
                {
                    if (Settings.XmlSettings.IsDiagnosticLoggingEnabled)
                        Log.Debug(ex, "Не удалось записать свойство {MemberName} объекта WorkMgmt", memberName);
                }
            }

            FieldInfo field = type.GetFields(InstanceMembers)
                .FirstOrDefault(item => !item.IsInitOnly
                    && item.FieldType == valueType
                    && System.String.Equals(item.Name, memberName, System.StringComparison.OrdinalIgnoreCase));

            if (field == null)
            {
                return false;
            }

            try
            {
                field.SetValue(source, value);
                return true;
            }
            catch (System.Exception ex) when (ex is System.ArgumentException || ex is System.InvalidOperationException)
            {
                if (Settings.XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Debug(ex, "Не удалось записать поле {MemberName} объекта WorkMgmt", memberName);
                return false;
            }
        }

        /// <summary>
        /// Returns null as soon as one parameter cannot be filled, so callers skip that overload;
        /// otherwise the array holds one argument per parameter.
        /// </summary>
        private static object[] TryCreateArguments(
            MethodInfo method,
            object project,
            CustomAttributeInfo attribute,
            string caption)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];

            for (int i = 0; i < parameters.Length; i++)
            {
                if (!TryCreateArgument(parameters[i].ParameterType, project, attribute, caption, out object argument))
                {
                    return null;
                }

                arguments[i] = argument;
            }

            return arguments;
        }

        /// <summary>
        /// Precedence is project, then attribute object, then positive id, then non-blank caption.
        /// Anything left gets null if it is a class, while value types and interfaces fail. For
        /// example, an object parameter always receives the project, since that check comes first.
        /// </summary>
        private static bool TryCreateArgument(
            System.Type parameterType,
            object project,
            CustomAttributeInfo attribute,
            string caption,
            out object argument)
        {
            if (project != null && parameterType.IsInstanceOfType(project))
            {
                argument = project;
                return true;
            }

            if (attribute?.Attribute != null && parameterType.IsInstanceOfType(attribute.Attribute))
            {
                argument = attribute.Attribute;
                return true;
            }

            if (parameterType == typeof(int) && attribute != null && attribute.Id > 0)
            {
                argument = attribute.Id;
                return true;
            }

            if (parameterType == typeof(string) && !string.IsNullOrWhiteSpace(caption))
            {
                argument = caption;
                return true;
            }

            // A value type with nothing to fill it fails, so the overload is skipped rather than
            // called with a default such as 0.
            if (parameterType.IsValueType)
            {
                argument = System.Activator.CreateInstance(parameterType);
                return false;
            }

            argument = null;
            return parameterType.IsClass;
        }

        /// <summary>
        /// Picks the value for AddCustomAttribute's data-type parameter. For an enum, the hints are
        /// tried in priority order and the first enum name containing one wins; names {Text,
        /// Integer, Double} give Double, since "Double" is tried before "Integer".
        /// </summary>
        private static object ChooseNumericAttributeType(System.Type enumType)
        {
            if (!enumType.IsEnum)
            {
                // A non-enum parameter type gets its default instance, for example 0 for int.
                return System.Activator.CreateInstance(enumType);
            }

            string[] numericHints = { "Decimal", "Double", "Float", "Real", "Numeric", "Number", "Money", "Currency", "Integer", "Int" };
            foreach (string preferredName in numericHints)
            {
                string matched = System.Enum.GetNames(enumType)
                    .FirstOrDefault(name => name.IndexOf(preferredName, System.StringComparison.OrdinalIgnoreCase) >= 0);
                if (matched != null)
                {
                    return System.Enum.Parse(enumType, matched);
                }
            }

            var values = System.Enum.GetValues(enumType);
            // With no name matching a hint, the first value GetValues returns is used, or the
            // default when the enum has no members.
            return values.Length > 0 ? values.GetValue(0) : System.Activator.CreateInstance(enumType);
        }

        /// <summary>
        /// Expands an object into the strings it carries. A string yields itself. Any other object
        /// yields every non-blank string property and field, then the strings of its Key, Value and
        /// Item members.
        /// </summary>
        private static IEnumerable<string> EnumerateStringValues(object source)
        {
            if (source == null)
            {
                yield break;
            }

            if (source is string text)
            {
                yield return text;
                yield break;
            }

            var type = source.GetType();
            foreach (PropertyInfo property in type.GetProperties(InstanceMembers))
            {
                if (property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                if (TryGetPropertyValue(source, property) is string value && !string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }

            foreach (FieldInfo field in type.GetFields(InstanceMembers))
            {
                if (TryGetFieldValue(source, field) is string value && !string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }

            foreach (string alias in new[] { "Key", "Value", "Item" })
            {
                object value = ReflectionHelper.GetMemberValue(source, alias);
                // A Key, Value or Item member that returns the object itself is skipped, so the
                // recursion does not revisit the same object.
                if (value == null || value == source)
                {
                    continue;
                }

                foreach (string nested in EnumerateStringValues(value))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Returns null when the getter fails with a handled exception; the failure is logged only
        /// when diagnostic logging is enabled.
        /// </summary>
        private static object TryGetPropertyValue(object source, PropertyInfo property)
        {
            try
            {
                return property.GetValue(source);
            }
            catch (System.Exception ex) when (ex is TargetInvocationException || ex is System.InvalidOperationException || ex is System.ArgumentException)
            {
                if (Settings.XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Debug(ex, "Не удалось прочитать свойство {MemberName} объекта WorkMgmt", property.Name);
                return null;
            }
        }

        /// <summary>
        /// Returns null on a handled read failure, logging it only when diagnostic logging is
        /// enabled.
        /// </summary>
        private static object TryGetFieldValue(object source, FieldInfo field)
        {
            try
            {
                return field.GetValue(source);
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException || ex is System.ArgumentException)
            {
                if (Settings.XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Debug(ex, "Не удалось прочитать поле {MemberName} объекта WorkMgmt", field.Name);
                return null;
            }
        }

        /// <summary>
        /// Uses Convert.ToInt32, which rounds fractions to the nearest even number, so 2.5 gives 2
        /// and 3.5 gives 4. Null, unconvertible or out-of-range values give false with result 0.
        /// </summary>
        private static bool TryConvertToInt(object value, out int result)
        {
            if (value == null)
            {
                result = 0;
                return false;
            }

            try
            {
                result = System.Convert.ToInt32(value);
                return true;
            }
            catch (System.Exception ex) when (ex is System.FormatException || ex is System.InvalidCastException || ex is System.OverflowException)
            {
                result = 0;
                return false;
            }
        }

        /// <summary>
        /// The known path through mWorkMgmtCtl3D is tried first; otherwise the form's control tree
        /// is searched for the works control's full type name.
        /// </summary>
        private static object GetWorkMgmtControl(MainForm mainForm)
        {
            return ReflectionHelper.GetMemberValue(
                    ReflectionHelper.GetMemberValue(mainForm, "mWorkMgmtCtl3D"),
                    "workMgmtControl1")
                ?? FindControlByTypeName(mainForm, "CADLib.Controls.WorkMgmt.WorkMgmtControl");
        }

        /// <summary>
        /// Depth-first search that returns the first object, the source itself included, whose full
        /// type name matches exactly, following only Controls members.
        /// </summary>
        private static object FindControlByTypeName(object source, string typeName)
        {
            if (source == null)
            {
                return null;
            }

            if (source.GetType().FullName == typeName)
            {
                return source;
            }

            foreach (object child in ReflectionHelper.AsEnumerable(ReflectionHelper.GetMemberValue(source, "Controls")))
            {
                object found = FindControlByTypeName(child, typeName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls each of Invalidate, Refresh and Update that the object has as a public
        /// parameterless method; a null object or a missing method is skipped.
        /// </summary>
        private static void RefreshControl(object control)
        {
            if (control == null)
            {
                return;
            }

            foreach (string methodName in new[] { "Invalidate", "Refresh", "Update" })
            {
                control.GetType().GetMethod(methodName, System.Type.EmptyTypes)?.Invoke(control, null);
            }
        }

        /// <summary>
        /// Pairs the model and project found by GetWorkMgmtContext so that later lookups and calls
        /// use the same project.
        /// </summary>
        private sealed class WorkMgmtContext
        {
            public WorkMgmtContext(object model, object project)
            {
                Model = model;
                Project = project;
            }

            public object Model { get; }
            public object Project { get; }
        }

        /// <summary>
        /// Describes a found field. Attribute may be null when only an id is known, and Id is 0
        /// when no id is available, which keeps int parameters from being filled.
        /// </summary>
        private sealed class CustomAttributeInfo
        {
            public CustomAttributeInfo(object attribute, int id, string caption)
            {
                Attribute = attribute;
                Id = id;
                Caption = caption;
            }

            public object Attribute { get; }
            public int Id { get; }
            public string Caption { get; }
        }

        /// <summary>
        /// Public and non-public instance members, used for every reflective lookup in this class.
        /// </summary>
        private static readonly BindingFlags InstanceMembers =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private sealed class ReferenceEqualityComparer : System.Collections.Generic.IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        /// <summary>
        /// Called after each model change so the grid shows the new field set. Any exception is
        /// caught and only logged, so a failed refresh never undoes or fails the add or remove.
        /// </summary>
        private static void RefreshWorksView(MainForm mainForm)
        {
            try
            {
                // Повторно входим в штатный режим «Работы», чтобы CADLib перечитал таблицу.
                mainForm.GetType()
                    .GetMethod("SwitchToWorksView", InstanceMembers)
                    ?.Invoke(mainForm, null);

                // ResetMaximumColumnWidths is looked up only through the known mWorkMgmtCtl3D
                // path; the type-name search used elsewhere is not tried here.
                var workMgmtControl = ReflectionHelper.GetMemberValue(
                    ReflectionHelper.GetMemberValue(mainForm, "mWorkMgmtCtl3D"),
                    "workMgmtControl1");
                workMgmtControl?.GetType()
                    .GetMethod("ResetMaximumColumnWidths", InstanceMembers)
                    ?.Invoke(workMgmtControl, null);
            }
            catch (System.Exception ex)
            {
                if (Settings.XmlSettings.IsDiagnosticLoggingEnabled)
                    Log.Warning(ex, "Не удалось обновить штатный вид CADLib «Работы» после изменения колонки");
            }
        }
    }
}
