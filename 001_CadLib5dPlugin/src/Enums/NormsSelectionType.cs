/*
 * Chooses quick select-all or filter-based selection; Description attributes hold display
 * captions.
 */
using System.ComponentModel;

namespace CadLib5dPlugin.Enums
{
    public enum NormsSelectionType
    {
        [Description("Выбрать все")] QuickSelection,
        [Description("Выбрать по фильтрам")] FilterSelection
    }
}
