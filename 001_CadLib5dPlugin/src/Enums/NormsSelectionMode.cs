/*
 * Three-way filter on estimate norms: all items, those with norms, or those without; Description
 * attributes hold display captions.
 */
using System.ComponentModel;

namespace CadLib5dPlugin.Enums
{
    public enum NormsSelectionMode
    {
        [Description("Выбрать все")] SelectAll = 0,
        [Description("Выбрать со сметными нормами")] SelectWith = 1,
        [Description("Выбрать без сметных норм")] SelectWithout = 2,
    }
}
