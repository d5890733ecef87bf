using System;
using System.ComponentModel;
using System.Reflection;

namespace Valbevel.Common.Utils
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The text of the member's [Description], or the member's name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
