using Valbevel.Common5d.Utils;

namespace Valbevel.Common5d
{
    /// <summary>
    /// Settings shared with the estimating application, read from the product's registry key.
    /// </summary>
    public static class SettingsInterop
    {
        /// <summary>
        /// The caption of the classification parameter (value Autoset); empty when not set.
        /// </summary>
        public static string GetClassificationParameterName()
        {
            return RegistryTools.GetValue("Autoset") ?? string.Empty;
        }

        /// <summary>
        /// The classifier file (*.txt) offered first (value ClassificatorPath); null when not set.
        /// </summary>
        public static string GetDefaultClassificatorPath()
        {
            return RegistryTools.GetValue("ClassificatorPath");
        }
    }
}
