using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Serilog;
using Valbevel.Common5d.Utils;

namespace CadLib5dPlugin
{
    /// <summary>
    /// Starts the estimating application, whose program the registry's ServerPath names (its folder
    /// holds the help files too, see HelpProvider), with a 5D XML file handed to it or with none.
    /// </summary>
    internal class App5dRunner
    {
        private readonly CadLib5dPluginForm _pluginForm;

        public App5dRunner(CadLib5dPluginForm pluginForm)
        {
            _pluginForm = pluginForm;
        }

        /// <summary>
        /// False when the application is not found or does not start.
        /// </summary>
        public bool Run5dApp(string xmlFilePath)
        {
            var appPath = RegistryTools.GetServerPathFromRegistry() ?? string.Empty;
            if (!File.Exists(appPath))
            {
                Log.Error("Estimating application not found: {AppPath}", appPath);
                MessageBox.Show(_pluginForm, $"Не найдено приложение 5D Смета: {appPath}", Constants.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            try
            {
                var arguments = string.IsNullOrEmpty(xmlFilePath) ? string.Empty : $"\"{xmlFilePath}\"";
                Log.Information("Starting {AppPath} {Arguments}", appPath, arguments);
                Process.Start(new ProcessStartInfo(appPath, arguments) { UseShellExecute = false });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to start the estimating application {AppPath}", appPath);
                return false;
            }
        }
    }
}
