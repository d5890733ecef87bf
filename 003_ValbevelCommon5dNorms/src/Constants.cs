namespace Valbevel.Common5d
{
    public static class Constants
    {
        /// <summary>
        /// The name of the placeholder norm (Norm.CreateIgnored) that marks an element excluded
        /// from the estimate.
        /// </summary>
        public const string IgnoredElementString = "Элемент исключён из сметных расчётов";
    }
}
