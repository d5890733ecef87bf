/*
 * Holds the names used to reach a work-management and Gantt UI by name: full type names, member
 * names, and arrays of alternative names for the same piece of data. The compiler checks none of
 * these strings against real types, so each value must equal its target exactly, including case
 * and prefixes such as "m" or "m_". Each single constant names one fixed type or member. Each
 * alias array lists several spellings under which one value may appear: property or field names
 * for data items, and shown header texts for grid columns.
 */
namespace CadLib5dPlugin.Works
{
    public static class ReflectionConstants
    {
        /// <summary>
        /// Prefix shared by managed system names. It must keep its exact text, including the
        /// trailing underscore, for any comparison against it to match.
        /// </summary>
        public const string ManagedSysNamePrefix = "5D_Smeta_";
        /// <summary>
        /// Full type names including namespace. A string that resolves to no type causes no compile
        /// error.
        /// </summary>
        public const string WorkMgmtControlTypeName = "CADLib.Controls.WorkMgmt.WorkMgmtControl";
        public const string WorkProjectTypeName = "CADLibWorkMgmt.Project";
        public const string CellLocationTypeName = "Gantt.CellLocation";
        /// <summary>
        /// Casing varies from member to member ("mWorkMgmtModel", "loadWorkData",
        /// "SwitchToWorksView") and must stay as written, because .NET name lookup is case
        /// sensitive by default.
        /// </summary>
        public const string WorkMgmtAdapter = "WorkMgmtAdapter";
        public const string MWorkMgmtModel = "mWorkMgmtModel";
        public const string MWorkMgmtCtl3D = "mWorkMgmtCtl3D";
        public const string MWorkGanttView = "mWorkGanttView";
        public const string LoadWorkData = "loadWorkData";
        public const string SwitchToWorksView = "SwitchToWorksView";
        public const string WorkModel = "WorkModel";
        public const string CurrentWork = "CurrentWork";
        public const string SelectedWorkItem = "SelectedWorkItem";
        public const string WorkMgmtControl1 = "workMgmtControl1";
        public const string GanttChart1 = "ganttChart1";
        public const string View = "View";
        public const string ResetMaximumColumnWidths = "ResetMaximumColumnWidths";
        public const string Columns = "Columns";
        public const string AutoSizeColumns = "AutoSizeColumns";
        public const string Model = "Model";
        public const string RowExists = "RowExists";
        public const string GetWork = "GetWork";
        public const string GetItem = "GetItem";
        public const string UpdateCustomColumns = "updateCustomColumns";
        public const string CurrentCell = "CurrentCell";
        public const string CurrentRowIndex = "CurrentRowIndex";
        public const string CurrentItem = "CurrentItem";
        public const string Projects = "Projects";
        public const string CustomAttributes = "CustomAttributes";
        public const string LoadCustomAttributes = "loadCustomAttributes";
        public const string AddCustomAttribute = "AddCustomAttribute";
        public const string UpdateCustomAttribute = "UpdateCustomAttribute";
        public const string DeleteCustomAttribute = "DeleteCustomAttribute";
        public const string GetCustomAttribute = "GetCustomAttribute";
        public const string GetCustomAttributes = "GetCustomAttributes";
        public const string UpdateCustomValue = "UpdateCustomValue";
        public const string Controls = "Controls";
        public const string Invalidate = "Invalidate";
        public const string Refresh = "Refresh";
        public const string Update = "Update";

        /// <summary>
        /// Some names occur in more than one array: "Id" in WorkIdAliases and IdentityAliases, and
        /// "Name" in NameAliases, SysNameAliases, IdentityAliases and ColumnHeaderAliases. Editing
        /// one array leaves the others unchanged. readonly fixes only the array reference, so
        /// elements can still be reassigned, and such a change is seen by every user.
        /// </summary>
        public static readonly string[] WorkIdAliases = { "Id", "ID", "WorkId", "TaskId" };
        public static readonly string[] WorkCodeAliases = { "Code", "WorkCode", "TaskCode", "WBS", "Number", "Num", "Код" };
        public static readonly string[] NameAliases = { "Name", "Caption", "DisplayMember", "Text", "DisplayName", "Title" };
        public static readonly string[] SysNameAliases = { "SysName", "SystemName", "Name", "Key" };
        public static readonly string[] CaptionAliases = { "Caption", "DisplayName", "DisplayMember", "Text", "Title" };
        public static readonly string[] IdentityAliases = { "Identity", "UID", "Id", "Key", "Name", "Uid", "Guid" };
        public static readonly string[] ProjectAliases = { "CurrentProject", "Project", "mProject", "ParentProject" };

        /// <summary>
        /// Lists plain property names together with field-style variants carrying "m" and "m_"
        /// prefixes, so the same attribute collection can be found under either naming style.
        /// </summary>
        public static readonly string[] CustomAttrAliases = {
            "CustomAttributes",
            "CustomAttrs",
            "Attributes",
            "Attrs",
            "mCustomAttributes",
            "mCustomAttrs",
            "mAttributes",
            "mAttrs",
            "m_customAttributes",
            "m_attrs"
        };

        public static readonly string[] LinkAliases = { "Objects", "ObjectIds", "LinkedObjects" };
        public static readonly string[] StartDateAliases = { "Start", "StartDate", "PlannedStart", "PlannedStartDate", "PlanStart", "Begin", "BeginDate", "DateStart" };
        public static readonly string[] EndDateAliases = { "Finish", "End", "EndDate", "PlannedEnd", "PlannedEndDate", "PlanFinish", "PlanEnd", "DateFinish" };

        /// <summary>
        /// "Duration" is placed last, after the names that state days explicitly, so any code that
        /// scans in declared order meets the day-based names first.
        /// </summary>
        public static readonly string[] DurationAliases =
        {
            "DurationDays", "PlannedDurationDays", "PlannedDuration", "PlanDuration", "WorkDuration", "Days", "Duration"
        };

        /// <summary>
        /// Column alias arrays mix Russian header captions such as "Начало" and "Дата окончания"
        /// with property-style names. "Длительность, дней" includes a comma and a space and equals
        /// only a header with exactly that text.
        /// </summary>
        public static readonly string[] StartDateColumnAliases = { "Начало", "Start", "StartDate", "PlannedStart", "PlanStart", "Begin", "Дата начала" };
        public static readonly string[] EndDateColumnAliases = { "Окончание", "Оконч", "Finish", "End", "EndDate", "PlannedEnd", "PlanFinish", "Дата окончания" };
        public static readonly string[] DurationColumnAliases = { "Длительность", "Длительность, дней", "Длит", "Duration", "DurationDays", "PlannedDuration", "PlanDuration", "Рабочих дней" };
        public static readonly string[] WorkCodeColumnAliases = { "Код", "Code", "WorkCode", "WBS", "Number" };
        public static readonly string[] WorkNameColumnAliases = { "Наименование", "Name", "Caption", "DisplayName", "Title" };
        public static readonly string[] ActualStartDateAliases = { "ActualStart", "FactStart", "ActualStartDate", "FactStartDate", "ActualBegin", "FactBegin" };
        public static readonly string[] ActualEndDateAliases = { "ActualFinish", "FactFinish", "ActualEndDate", "FactEndDate", "ActualEnd", "FactEnd" };
        public static readonly string[] ActualDurationAliases = { "ActualDurationDays", "FactDurationDays", "ActualDuration", "FactDuration" };
        /// <summary>
        /// Both "dataType" and "DataType" are listed because a case-sensitive match treats them as
        /// different names.
        /// </summary>
        public static readonly string[] DataTypeAliases = { "dataType", "DataType", "Type" };
        public static readonly string[] OptionValueAliases = { "Value", "Some", "Item", "Right", "Left" };
        public static readonly string[] ColumnWidthAliases = { "Width", "ColumnWidth", "mWidth", "mColumnWidth", "PreferredWidth" };
        /// <summary>
        /// Covers current, selected, focused and active cell names, each both bare and with a
        /// "Location" suffix.
        /// </summary>
        public static readonly string[] CellLocationAliases = { "CurrentCell", "CurrentCellLocation", "SelectedCell", "SelectedCellLocation", "FocusedCell", "FocusedCellLocation", "ActiveCell", "ActiveCellLocation" };
        public static readonly string[] ColumnIndexAliases = { "Column", "ColumnIndex", "Col", "Index", "DisplayIndex" };
        public static readonly string[] ColumnHeaderAliases = { "Text", "Caption", "Header", "Name", "Title", "Label" };
        /// <summary>
        /// Mixes positive names ("Visible") with negative ones ("Hidden", "IsHidden"), so a value
        /// found under a negative name means the opposite of one found under a positive name.
        /// </summary>
        public static readonly string[] VisibilityAliases = { "Visible", "IsVisible", "mVisible", "mIsVisible", "Hidden", "IsHidden", "mHidden" };
        public static readonly string[] RowCountAliases = { "RowCount", "RowsCount", "Count", "RowItemsCount" };
    }
}
