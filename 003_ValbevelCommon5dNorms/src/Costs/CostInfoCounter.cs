namespace Valbevel.Common5d.Costs
{
    /// <summary>
    /// A value gathered from several indicators and how many went into it.
    /// </summary>
    public class CostInfoCounter<T>
    {
        public CostInfoCounter(T value, int count)
        {
            Value = value;
            Count = count;
        }

        public T Value { get; set; }

        public int Count { get; set; }
    }
}
