/*
 * Writes a plain-text diagnostic log about the host's work-management objects into the user's temp
 * folder and returns its path. WriteToFile calls Build, which first resolves the adapter, control,
 * gantt chart, view, model and project from MainForm by reflecting over member names. It then
 * appends sections for object summaries, the current cell, work existence, custom attributes,
 * method maps and column members. Reflective reads and calls go through helpers that turn a
 * missing member or an exception into null. Each later section runs inside TryStep, so a failing
 * section is logged as an error while the rest still run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using CSProject3D;

namespace CadLib5dPlugin.Works
{
  internal static class WorkTableColumnDiagnostics
  {
    /// <summary>
    /// Instance members of any visibility; static members are never inspected, so every probe sees
    /// only per-object state.
    /// </summary>
    private static readonly BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// The whole log is built in memory first and then written as UTF-8 in one call; the returned
    /// value is the full temp path. A null form throws, and file errors are not caught, so they
    /// reach the caller.
    /// </summary>
    public static string WriteToFile(MainForm mainForm)
    {
      if (mainForm == null)
        throw new ArgumentNullException("mainForm");

      // The name carries the local time to the second in invariant culture, so runs in different
      // seconds get separate files, and a second run in the same second writes over the same file.
      string fileName = "5D-Smeta-WorkMgmtColumns-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log";
      string path = Path.Combine(Path.GetTempPath(), fileName);
      File.WriteAllText(path, Build(mainForm), Encoding.UTF8);
      return path;
    }

    private static string Build(MainForm mainForm)
    {
      StringBuilder log = new StringBuilder();
      AppendHeader(log);

      // These six locals start null and are captured by the delegates below, so every later
      // section sees whatever the first step resolved before it finished or threw.
      object adapter = null;
      object model = null;
      object project = null;
      object workMgmtControl = null;
      object ganttChart = null;
      object view = null;

      // Order matters: data is loaded first, the gantt chart is read from the control, and the
      // view is resolved before the model, because the model falls back to the view's Model and
      // the project search uses all three. If this step throws, the remaining locals stay null and
      // later sections print <null> for them.
      TryStep(log, "Resolve WorkMgmt objects", delegate
      {
        EnsureWorkDataLoaded(mainForm);
        adapter = GetMemberValue(mainForm, "WorkMgmtAdapter");
        workMgmtControl = GetWorkMgmtControl(mainForm);
        ganttChart = GetMemberValue(workMgmtControl, "ganttChart1");
        // Each ?? moves to the next source only when the earlier read gives null, which also
        // happens when that read's own source is null.
        view = GetMemberValue(workMgmtControl, "View") ?? GetMemberValue(ganttChart, "View") ?? GetMemberValue(mainForm, "mWorkGanttView");
        model = GetMemberValue(adapter, "WorkModel") ?? GetMemberValue(view, "Model") ?? GetMemberValue(mainForm, "mWorkMgmtModel");
        project = GetCurrentProject(mainForm, adapter, model, view);
      });

      // These summaries run outside TryStep, so an exception escaping them ends Build and reaches
      // WriteToFile's caller.
      AppendObjectSummary(log, "MainForm", mainForm);
      AppendObjectSummary(log, "WorkMgmtAdapter", adapter);
      AppendObjectSummary(log, "WorkMgmtControl", workMgmtControl);
      AppendObjectSummary(log, "GanttChart", ganttChart);
      AppendObjectSummary(log, "WorkGanttView", view);
      AppendObjectSummary(log, "WorkMgmtModel", model);
      AppendObjectSummary(log, "Project", project);

      TryStep(log, "Current cell / selected column", delegate
      {
        // The same CurrentCell member is probed on view, gantt chart and control, because any of
        // them may be null or lack it.
        AppendCurrentCell(log, "View.CurrentCell", GetMemberValue(view, "CurrentCell"));
        AppendCurrentCell(log, "GanttChart.CurrentCell", GetMemberValue(ganttChart, "CurrentCell"));
        AppendCurrentCell(log, "WorkMgmtControl.CurrentCell", GetMemberValue(workMgmtControl, "CurrentCell"));
      });

      TryStep(log, "Work existence checks", delegate
      {
        AppendWorkExistence(log, view, model, project);
      });

      TryStep(log, "Custom attributes", delegate
      {
        AppendCustomAttributes(log, model, project);
      });

      TryStep(log, "Capability map", delegate
      {
        AppendCapabilityMap(log, "WorkMgmtModel", model);
        AppendCapabilityMap(log, "Project", project);
        AppendCapabilityMap(log, "WorkGanttView", view);
        AppendCapabilityMap(log, "GanttChart", ganttChart);
        AppendAddCustomAttributeEnumValues(log, model, project);
      });

      TryStep(log, "Column-related members", delegate
      {
        AppendColumnMembers(log, "WorkMgmtControl", workMgmtControl);
        AppendColumnMembers(log, "GanttChart", ganttChart);
        AppendColumnMembers(log, "WorkGanttView", view);
        AppendColumnMembers(log, "Project", project);
      });

      return log.ToString();
    }

    private static void AppendHeader(StringBuilder log)
    {
      log.AppendLine("CADLib WorkMgmt columns diagnostics");
      log.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
      log.AppendLine("Plugin assembly: " + typeof(WorkTableColumnDiagnostics).Assembly.FullName);
      log.AppendLine("OS user temp: " + Path.GetTempPath());
      log.AppendLine(new string('=', 80));
    }

    /// <summary>
    /// The "## title" heading is written before the action runs, so a failing step still shows its
    /// heading, any lines it appended before failing, and the exception's full ToString text
    /// including the stack trace.
    /// </summary>
    private static void TryStep(StringBuilder log, string title, Action action)
    {
      log.AppendLine();
      log.AppendLine("## " + title);
      try
      {
        action.Invoke();
      }
      catch (Exception ex)
      {
        log.AppendLine("ERROR: " + ex);
      }
    }

    private static void AppendObjectSummary(StringBuilder log, string name, object value)
    {
      log.AppendLine();
      log.AppendLine("[" + name + "]");
      if (value == null)
      {
        log.AppendLine("  <null>");
        return;
      }

      Type type = value.GetType();
      log.AppendLine("  Type: " + type.FullName);
      log.AppendLine("  Assembly: " + type.Assembly.FullName);
      // At most 80 scalar properties and fields are printed per object.
      AppendScalarMembers(log, value, "  ", 80);
    }

    private static void AppendCurrentCell(StringBuilder log, string name, object optionOrCell)
    {
      object cell = UnwrapOptionLike(optionOrCell);
      log.AppendLine(name + ": " + FormatValue(optionOrCell));
      // Details print only when unwrapping produced a different non-null object, or when the value
      // came back unchanged as a Gantt.CellLocation. For example, an option whose HasValue is
      // false unwraps to null and gets the placeholder line.
      if (cell == null || (cell == optionOrCell && cell.GetType().FullName != "Gantt.CellLocation"))
      {
        log.AppendLine("  Unwrapped cell: <null or not option-like>");
        return;
      }

      log.AppendLine("  Cell type: " + cell.GetType().FullName);
      log.AppendLine("  Column: " + FormatValue(GetMemberValue(cell, "Column")));
      log.AppendLine("  Row: " + FormatValue(GetMemberValue(cell, "Row")));
    }

    private static void AppendWorkExistence(StringBuilder log, object view, object model, object project)
    {
      // TryInvoke matches by name and one-argument count, so a missing method or a failing call
      // shows as <null> rather than stopping the step.
      log.AppendLine("WorkGanttView.RowExists(0): " + FormatValue(TryInvoke(view, "RowExists", 0)));
      log.AppendLine("WorkGanttView.CurrentRowIndex: " + FormatValue(GetMemberValue(view, "CurrentRowIndex")));
      log.AppendLine("WorkGanttView.CurrentItem: " + FormatValue(GetMemberValue(view, "CurrentItem")));
      log.AppendLine("WorkGanttView.GetWork(0): " + FormatValue(TryInvoke(view, "GetWork", 0)));

      // Each name is read from the project first and the model second. A null value counts as -1,
      // so only names that resolved to something are printed; a value that is not a collection
      // prints Count=0.
      string[] names = new string[] { "Works", "WorkItems", "Items", "Rows", "Tasks", "mWorks", "mItems" };
      foreach (string name in names)
      {
        object value = GetMemberValue(project, name) ?? GetMemberValue(model, name);
        int count = CountEnumerable(value);
        if (value != null || count >= 0)
          log.AppendLine(name + ": " + FormatValue(value) + ", Count=" + count);
      }
    }

    private static void AppendCustomAttributes(StringBuilder log, object model, object project)
    {
      // Null results are dropped and duplicates are removed by reference, so one object reached
      // through both a getter and a property counts once; at most 200 are kept in discovery order.
      // If enumerating a returned collection throws, ToList fails before the count line and the
      // step shows only its error.
      List<object> attrs = EnumerateCustomAttributes(model, project).Where(item => item != null).Distinct(ReferenceEqualityComparer.Instance).Take(200).ToList();

      log.AppendLine("Custom attribute count found: " + attrs.Count);
      if (attrs.Count == 0)
        log.AppendLine("No custom attribute collection was exposed by the inspected objects.");

      for (int i = 0; i < attrs.Count; i++)
      {
        object attr = attrs[i];
        log.AppendLine();
        log.AppendLine("CustomAttribute[" + i + "]");
        log.AppendLine("  Type: " + attr.GetType().FullName);
        AppendScalarMembers(log, attr, "  ", 120);
      }
    }

    /// <summary>
    /// Lazily visits the model and then the project. For each one it first calls matching getter
    /// methods, then reads properties and fields whose names contain Custom or Attr. Each result is
    /// flattened by AsEnumerable, so a dictionary yields its values and a single non-collection
    /// result yields nothing.
    /// </summary>
    private static IEnumerable<object> EnumerateCustomAttributes(object model, object project)
    {
      object[] targets = new object[] { model, project };
      foreach (object target in targets)
      {
        if (target == null)
          continue;

        foreach (MethodInfo method in target.GetType().GetMethods(InstanceMembers).Where(IsSafeCustomAttributeGetter))
        {
          // The project is passed even when the target is the model; a method whose argument
          // cannot be built gets null here and is skipped.
          object[] args = CreateSafeGetterArguments(method, project);
          if (args == null)
            continue;

          object value = TryInvoke(method, target, args);
          foreach (object attr in AsEnumerable(value))
            yield return attr;
        }

        foreach (MemberInfo member in target.GetType().GetMembers(InstanceMembers).Where(IsCustomAttributeMember))
        {
          object value = member.MemberType == MemberTypes.Method ? null : GetMemberValue(target, member.Name);
          foreach (object attr in AsEnumerable(value))
            yield return attr;
        }
      }
    }

    private static void AppendCapabilityMap(StringBuilder log, string name, object value)
    {
      log.AppendLine();
      log.AppendLine("[" + name + " methods]");
      if (value == null)
      {
        log.AppendLine("  <null>");
        return;
      }

      // The name filter matches any substring in any case, so property accessors such as
      // get_Columns also appear through "Get". Methods are ordered by name, overloads by parameter
      // count, and the list is capped at 300.
      MethodInfo[] methods = value.GetType().GetMethods(InstanceMembers)
        .Where(method => IsInterestingMethodName(method.Name))
        .OrderBy(method => method.Name)
        .ThenBy(method => method.GetParameters().Length)
        .Take(300)
        .ToArray();

      foreach (MethodInfo method in methods)
        log.AppendLine("  " + FormatMethod(method));
    }

    private static void AppendAddCustomAttributeEnumValues(StringBuilder log, object model, object project)
    {
      log.AppendLine();
      log.AppendLine("[AddCustomAttribute data type enum]");
      // Both objects are required, although only the model's type is searched for
      // AddCustomAttribute overloads.
      if (model == null || project == null)
      {
        log.AppendLine("  Model or project is null.");
        return;
      }

      foreach (MethodInfo method in model.GetType().GetMethods(InstanceMembers).Where(item => item.Name == "AddCustomAttribute"))
      {
        log.AppendLine("  " + FormatMethod(method));
        foreach (ParameterInfo parameter in method.GetParameters())
        {
          Type type = parameter.ParameterType;
          if (!type.IsEnum)
            continue;

          // Each enum parameter's members are listed with their numeric value, for example a
          // member Text with value 2 prints as its full type name, then ".Text = 2".
          foreach (object enumValue in Enum.GetValues(type))
            log.AppendLine("    " + type.FullName + "." + enumValue + " = " + Convert.ToInt64(enumValue, CultureInfo.InvariantCulture).ToString());
        }
      }
    }

    private static void AppendColumnMembers(StringBuilder log, string name, object value)
    {
      log.AppendLine();
      log.AppendLine("[" + name + " column members]");
      if (value == null)
      {
        log.AppendLine("  <null>");
        return;
      }

      // Members whose names contain Column in any case, sorted by name and capped at 120. Accessor
      // methods such as get_Columns are listed as methods alongside the property itself.
      MemberInfo[] members = value.GetType().GetMembers(InstanceMembers)
        .Where(member => member.Name.IndexOf("Column", StringComparison.OrdinalIgnoreCase) >= 0)
        .OrderBy(member => member.Name)
        .Take(120)
        .ToArray();

      foreach (MemberInfo member in members)
      {
        if (member.MemberType == MemberTypes.Method)
        {
          log.AppendLine("  method " + FormatMethod((MethodInfo)member));
          continue;
        }

        object memberValue = GetMemberValue(value, member.Name);
        log.AppendLine("  " + member.MemberType + " " + member.Name + " = " + FormatValue(memberValue));
        int i = 0;
        // Only the first 25 elements of a collection value are listed, each with at most 40 scalar
        // members.
        foreach (object item in AsEnumerable(memberValue).Take(25))
        {
          log.AppendLine("    [" + i + "] " + FormatValue(item));
          AppendScalarMembers(log, item, "      ", 40);
          i++;
        }
      }
    }

    /// <summary>
    /// Properties without index parameters come first, then fields, each group sorted by name. Only
    /// logged members count toward maxMembers, so skipped complex values do not use the budget.
    /// Once the limit is reached, "... truncated" is printed as soon as any further member is
    /// visited, even one that would have been skipped.
    /// </summary>
    private static void AppendScalarMembers(StringBuilder log, object value, string indent, int maxMembers)
    {
      if (value == null)
        return;

      Type type = value.GetType();
      int count = 0;
      foreach (PropertyInfo property in type.GetProperties(InstanceMembers).Where(item => item.GetIndexParameters().Length == 0).OrderBy(item => item.Name))
      {
        if (count >= maxMembers)
        {
          log.AppendLine(indent + "... truncated");
          return;
        }

        object propertyValue = TryGetPropertyValue(value, property);
        if (!ShouldLogMemberValue(propertyValue))
          continue;

        log.AppendLine(indent + property.Name + " = " + FormatValue(propertyValue));
        count++;
      }

      foreach (FieldInfo field in type.GetFields(InstanceMembers).OrderBy(item => item.Name))
      {
        if (count >= maxMembers)
        {
          log.AppendLine(indent + "... truncated");
          return;
        }

        object fieldValue = TryGetFieldValue(value, field);
        if (!ShouldLogMemberValue(fieldValue))
          continue;

        log.AppendLine(indent + field.Name + " = " + FormatValue(fieldValue));
        count++;
      }
    }

    /// <summary>
    /// Nulls, simple types, strings, Gantt.CellLocation and any type whose full name starts with
    /// FLib.Option are logged. The prefix match also covers generic forms of that name. Collections
    /// and other objects are left out.
    /// </summary>
    private static bool ShouldLogMemberValue(object value)
    {
      if (value == null)
        return true;

      Type type = value.GetType();
      return IsSimpleType(type)
        || value is string
        || type.FullName == "Gantt.CellLocation"
        || (type.FullName != null && type.FullName.StartsWith("FLib.Option", StringComparison.Ordinal));
    }

    private static bool IsCustomAttributeMember(MemberInfo member)
    {
      if (member.MemberType != MemberTypes.Property && member.MemberType != MemberTypes.Field)
        return false;

      string name = member.Name;
      // "Attr" also matches names containing "Attribute".
      return name.IndexOf("Custom", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("Attr", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Accepts methods whose names start with Get, Find or List, mention Custom or Attr, and take
    /// at most one parameter. GetCustomAttributes() qualifies, and so do property getters such as
    /// get_CustomFields, which is one reason the results are deduplicated.
    /// </summary>
    private static bool IsSafeCustomAttributeGetter(MethodInfo method)
    {
      if (!method.Name.StartsWith("Get", StringComparison.OrdinalIgnoreCase)
        && !method.Name.StartsWith("Find", StringComparison.OrdinalIgnoreCase)
        && !method.Name.StartsWith("List", StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      bool mentionsAttr = method.Name.IndexOf("Custom", StringComparison.OrdinalIgnoreCase) >= 0
        || method.Name.IndexOf("Attr", StringComparison.OrdinalIgnoreCase) >= 0;
      return mentionsAttr && method.GetParameters().Length <= 1;
    }

    private static bool IsInterestingMethodName(string name)
    {
      string[] parts = new string[]
      {
        "Custom", "Attribute", "Attr", "Column", "Work", "Project", "Row", "Cell", "Value", "Add", "Update", "Delete", "Remove", "Change", "Set", "Get", "Hide", "Show"
      };
      return parts.Any(part => name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static string FormatMethod(MethodInfo method)
    {
      string parameters = string.Join(", ", method.GetParameters().Select(FormatParameter));
      return FormatTypeName(method.ReturnType) + " " + method.Name + "(" + parameters + ")";
    }

    private static string FormatParameter(ParameterInfo parameter)
    {
      return FormatTypeName(parameter.ParameterType) + " " + parameter.Name;
    }

    /// <summary>
    /// Generic types drop the arity suffix at the backtick and list their arguments recursively;
    /// for example, List`1 of Int32 becomes System.Collections.Generic.List&lt;System.Int32&gt;.
    /// Open generic parameters have no FullName, so their Name, such as T, is used.
    /// </summary>
    private static string FormatTypeName(Type type)
    {
      if (type == null)
        return "<null>";
      if (!type.IsGenericType)
        return type.FullName ?? type.Name;

      string name = type.FullName ?? type.Name;
      int tick = name.IndexOf('`');
      if (tick >= 0)
        name = name.Substring(0, tick);

      Type[] arguments = type.GetGenericArguments();
      return name + "<" + string.Join(", ", arguments.Select(FormatTypeName).ToArray()) + ">";
    }

    /// <summary>
    /// Returns an empty array for parameterless methods, or the project when the single parameter
    /// accepts it. Any other signature, such as one taking a string name, returns null so the
    /// caller skips it.
    /// </summary>
    private static object[] CreateSafeGetterArguments(MethodInfo method, object project)
    {
      ParameterInfo[] parameters = method.GetParameters();
      if (parameters.Length == 0)
        return new object[0];

      if (project != null && parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(project))
        return new object[] { project };

      return null;
    }

    private static void EnsureWorkDataLoaded(MainForm mainForm)
    {
      // Loading is skipped when either model source is already present. Otherwise loadWorkData is
      // called with no arguments, and its absence or failure is ignored.
      if (GetMemberValue(mainForm, "mWorkMgmtModel") != null || GetMemberValue(GetMemberValue(mainForm, "WorkMgmtAdapter"), "WorkModel") != null)
        return;

      TryInvoke(mainForm, "loadWorkData");
    }

    private static object GetWorkMgmtControl(MainForm mainForm)
    {
      object workMgmtForm = GetMemberValue(mainForm, "mWorkMgmtCtl3D");
      // The named field on the form is tried first; otherwise the whole control tree under
      // MainForm is searched by exact type name.
      return GetMemberValue(workMgmtForm, "workMgmtControl1") ?? FindControlByTypeName(mainForm, "CADLib.Controls.WorkMgmt.WorkMgmtControl");
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first match. Children come from any member
    /// named Controls, so any object exposing an enumerable Controls member is walked.
    /// </summary>
    private static object FindControlByTypeName(object source, string typeName)
    {
      if (source == null)
        return null;

      if (source.GetType().FullName == typeName)
        return source;

      foreach (object child in AsEnumerable(GetMemberValue(source, "Controls")))
      {
        object found = FindControlByTypeName(child, typeName);
        if (found != null)
          return found;
      }

      return null;
    }

    private static object GetCurrentProject(MainForm mainForm, object adapter, object model, object view)
    {
      // Candidates are tried in this order, each unwrapped before extraction, and the first
      // project found wins. MainForm comes last, and the model's project lists are used only when
      // no candidate yields a project.
      object[] candidates = new object[] { view, GetMemberValue(view, "CurrentItem"), GetMemberValue(adapter, "CurrentWork"), GetMemberValue(adapter, "SelectedWorkItem"), model, mainForm };
      foreach (object candidate in candidates)
      {
        object project = ExtractProject(UnwrapOptionLike(candidate));
        if (project != null)
          return project;
      }

      return GetFirstProject(model);
    }

    private static object ExtractProject(object source)
    {
      if (source == null)
        return null;
      // Only the exact type name CADLibWorkMgmt.Project counts; derived types are not matched.
      if (IsWorkProject(source))
        return source;

      string[] names = new string[] { "CurrentProject", "Project", "mProject", "ParentProject" };
      foreach (string name in names)
      {
        object value = UnwrapOptionLike(GetMemberValue(source, name));
        if (IsWorkProject(value))
          return value;
      }

      return null;
    }

    private static object GetFirstProject(object model)
    {
      string[] names = new string[] { "Projects", "ProjectList", "mProjects", "m_projects" };
      foreach (string name in names)
      {
        object value = GetMemberValue(model, name);
        // Within the first list that yields a project, the first element that unwraps to one is
        // returned.
        object found = AsEnumerable(value).Select(UnwrapOptionLike).FirstOrDefault(IsWorkProject);
        if (found != null)
          return found;
      }

      return null;
    }

    private static object GetMemberValue(object source, string memberName)
    {
      if (source == null || string.IsNullOrEmpty(memberName))
        return null;

      Type type = source.GetType();
      // Of several properties of the name (overloaded indexers, a shadowed property) the first is
      // taken.
      PropertyInfo property = type.GetProperties(InstanceMembers).FirstOrDefault(item => item.Name == memberName)
        ?? type.GetProperties(InstanceMembers).FirstOrDefault(item => string.Equals(item.Name, memberName, StringComparison.OrdinalIgnoreCase));
      if (property != null && property.GetIndexParameters().Length == 0)
        return TryGetPropertyValue(source, property);

      FieldInfo field = type.GetField(memberName, InstanceMembers)
        ?? type.GetFields(InstanceMembers).FirstOrDefault(item => string.Equals(item.Name, memberName, StringComparison.OrdinalIgnoreCase));
      if (field != null)
        return TryGetFieldValue(source, field);

      return null;
    }

    private static object TryGetPropertyValue(object source, PropertyInfo property)
    {
      try
      {
        // Any exception, including one thrown inside the getter, becomes null, which the caller
        // cannot tell apart from a real null value.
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
        return field.GetValue(source);
      }
      catch (Exception)
      {
        return null;
      }
    }

    private static object TryInvoke(object target, string methodName, params object[] arguments)
    {
      if (target == null)
        return null;

      // Overloads are picked only by case-insensitive name and argument count, and argument types
      // are not checked. A mismatched overload fails inside Invoke and yields null, as does a void
      // method.
      MethodInfo method = target.GetType().GetMethods(InstanceMembers)
        .FirstOrDefault(item => string.Equals(item.Name, methodName, StringComparison.OrdinalIgnoreCase)
          && item.GetParameters().Length == arguments.Length);
      if (method == null)
        return null;

      return TryInvoke(method, target, arguments);
    }

    private static object TryInvoke(MethodInfo method, object target, object[] arguments)
    {
      try
      {
        return method.Invoke(target, arguments);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Treats any object that exposes HasValue, ValueOrError, Value, Some, Item, Right or Left as
    /// an option-like wrapper. Returns null when HasValue is false, and the object itself when
    /// nothing matches or when it is a form or control, whose Left and Right are positions.
    /// </summary>
    private static object UnwrapOptionLike(object source)
    {
      if (source == null)
        return null;
      if (source is System.Windows.Forms.Control)
        return source;

      object hasValue = GetMemberValue(source, "HasValue");
      // Only an explicit boolean false means empty; a missing HasValue reads as null and falls
      // through to the probes below.
      if (hasValue is bool && !(bool)hasValue)
        return null;

      object value = TryInvoke(source, "ValueOrError");
      if (value != null)
        return value;

      string[] names = new string[] { "Value", "Some", "Item", "Right", "Left" };
      foreach (string name in names)
      {
        object item = GetMemberValue(source, name);
        // A member returning the object itself is ignored, so that case does not count as
        // unwrapping.
        if (item != null && item != source)
          return item;
      }

      return source;
    }

    /// <summary>
    /// Strings yield nothing rather than their characters, dictionaries yield only values, and
    /// non-enumerables yield nothing. Enumeration is lazy, so errors from the underlying collection
    /// surface in the consumer's loop.
    /// </summary>
    private static IEnumerable<object> AsEnumerable(object source)
    {
      if (source == null || source is string)
        yield break;

      IDictionary dictionary = source as IDictionary;
      if (dictionary != null)
      {
        foreach (object item in dictionary.Values)
          yield return item;
        yield break;
      }

      IEnumerable enumerable = source as IEnumerable;
      if (enumerable == null)
        yield break;

      foreach (object item in enumerable)
        yield return item;
    }

    /// <summary>
    /// Returns -1 for null or a string and uses ICollection.Count without enumerating. Otherwise it
    /// walks at most 100000 items, so a larger lazy sequence reports 100000 and an object that is
    /// not a collection reports 0.
    /// </summary>
    private static int CountEnumerable(object source)
    {
      if (source == null || source is string)
        return -1;

      ICollection collection = source as ICollection;
      if (collection != null)
        return collection.Count;

      int count = 0;
      foreach (object item in AsEnumerable(source).Take(100000))
        count++;

      return count;
    }

    private static bool IsWorkProject(object value)
    {
      return value != null && value.GetType().FullName == "CADLibWorkMgmt.Project";
    }

    private static bool IsSimpleType(Type type)
    {
      // IsPrimitive covers bool, char, the integer and floating-point types, and IntPtr.
      return type.IsPrimitive
        || type.IsEnum
        || type == typeof(string)
        || type == typeof(decimal)
        || type == typeof(DateTime)
        || type == typeof(TimeSpan)
        || type == typeof(Guid);
    }

    /// <summary>
    /// Simple values become invariant-culture text. Every other value becomes its full type name
    /// plus " Count=N", with N being 0 for objects that are not collections; for example, a list of
    /// three ints gives its full generic type name followed by " Count=3". Any text over 500
    /// characters is cut and followed by "...".
    /// </summary>
    private static string FormatValue(object value)
    {
      if (value == null)
        return "<null>";

      Type type = value.GetType();
      string text;
      if (IsSimpleType(type))
      {
        text = Convert.ToString(value, CultureInfo.InvariantCulture);
      }
      else
      {
        text = type.FullName;
        int count = CountEnumerable(value);
        if (count >= 0)
          text += " Count=" + count;
      }

      if (text != null && text.Length > 500)
        text = text.Substring(0, 500) + "...";

      return text ?? "<null>";
    }

    /// <summary>
    /// Compares by identity and hashes with RuntimeHelpers.GetHashCode, so any Equals or
    /// GetHashCode overrides on the collected objects are bypassed.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
      public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

      public new bool Equals(object x, object y)
      {
        return object.ReferenceEquals(x, y);
      }

      public int GetHashCode(object obj)
      {
        return RuntimeHelpers.GetHashCode(obj);
      }
    }
  }
}
