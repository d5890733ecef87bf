/*
 * Holds one work-schedule column's caption, system name, uid, column type, system and managed
 * flags, and an untyped attribute object; it has no behavior.
 */
using CadLib5dPlugin.WorkSchedule;

namespace CadLib5dPlugin.Works
{
  internal sealed class WorkScheduleColumnInfo
  {
    public string Caption { get; set; }

    public string SysName { get; set; }

    public string Uid { get; set; }

    public WorkScheduleColumnType Type { get; set; }

    public bool IsSystem { get; set; }

    public bool IsManaged { get; set; }

    public object Attribute { get; set; }
  }
}
