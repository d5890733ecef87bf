using System.IO;
using Microsoft.Win32;

namespace Valbevel.Common5d.Utils
{
    /// <summary>
    /// Values the 5D estimate's installation keeps under HKEY_CURRENT_USER\Software\Valbevel\5D Smeta
    /// (under Mono in ~/.mono/registry). A value that is missing or blank counts as not set.
    /// </summary>
    public static class RegistryTools
    {
        internal const string ProductKeyPath = @"Software\Valbevel\5D Smeta";

        /// <summary>
        /// The text of a value under the product key; null when it is not set.
        /// </summary>
        internal static string GetValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ProductKeyPath))
            {
                var value = key?.GetValue(name)?.ToString();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        /// <summary>
        /// Without the estimating application (no ServerPath) the plug-in runs on its own: the
        /// norms cannot be assigned.
        /// </summary>
        public static bool IsAutonomusMode()
        {
            return GetServerPathFromRegistry() == null;
        }

        /// <summary>
        /// The path of the estimating application's program (ServerPath), or null.
        /// </summary>
        public static string GetServerPathFromRegistry()
        {
            return GetValue("ServerPath");
        }

        /// <summary>
        /// The folder of the shared data and settings (DataPath), or null.
        /// </summary>
        public static string GetDataPathFromRegistry()
        {
            return GetValue("DataPath");
        }

        /// <summary>
        /// The folder for files handed to the estimating application (TempPath), else the user's
        /// temporary folder.
        /// </summary>
        public static string GetTempPathFromRegistry()
        {
            return GetValue("TempPath") ?? Path.GetTempPath();
        }
    }
}
