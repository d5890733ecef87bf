namespace Valbevel.Common5d.Costs
{
    public enum CostType
    {
        /// <summary>Число; totals add up</summary>
        Numeric,

        /// <summary>Текст</summary>
        Text
    }
}
