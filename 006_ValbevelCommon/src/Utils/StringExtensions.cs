using System.Globalization;

namespace Valbevel.Common.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads a number written with either a decimal point or a decimal comma; false for null,
        /// empty or unreadable text.
        /// </summary>
        public static bool ToDouble(this string s, out double d)
        {
            d = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }
}
