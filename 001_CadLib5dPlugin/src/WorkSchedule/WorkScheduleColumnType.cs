// ReSharper disable once CheckNamespace
namespace CadLib5dPlugin.WorkSchedule
{
    /// <summary>
    /// The kind of value a schedule column holds, so numbers and text can be handled differently.
    /// </summary>
    public enum WorkScheduleColumnType
    {
        Number,
        Text,
    }
}
