/*
 * Shared names for a work group, a work-to-object link and two work parameters; the link and both
 * parameter identifiers each have a matching Caption constant holding display text.
 */
namespace CadLib5dPlugin.Works
{
    internal static class WorkConstants
    {
        public const string WorkGroupName = "Работы";
        public const string WorkToObjectLinkName = "objectToWork";
        public const string WorkToObjectLinkCaption = "Работа → Объект";
        public const string ParamEstimatedCost = "WORK_5D_ESTIMATED_COST";
        public const string ParamEstimatedCostCaption = "Оценочная стоимость";
        public const string ParamResponsible = "WORK_5D_RESPONSIBLE";
        public const string ParamResponsibleCaption = "Ответственный";
    }
}
