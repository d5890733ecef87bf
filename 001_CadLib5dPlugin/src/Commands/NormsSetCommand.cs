/*
 * Sends the selected objects to an external norms-assignment application and launches it. Execute
 * refuses to run in autonomous mode, asks SelectionUtils to split the selection into objects to
 * export plus the parametricObjects and msNormObjects maps, and writes them to a new XML file.
 * App5dRunner then starts the application with that file's path. Each step yields a
 * Command5dResult, and any result other than Succeeded stops the chain and is returned unchanged.
 * An exception at any step is logged and turned into Failed.
 */
using System;
using CADLibKernel;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Norms;
using Valbevel.Common5d;
using Valbevel.Common5d.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Serilog;
using System.IO;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.CadLibExtensions;

namespace CadLib5dPlugin.Commands
{
    class NormsSetCommand : ICommand5d
    {
        private CadLib5dPluginForm _pluginForm;
        public string DisplayName
        {
            get
            {
                return "Набор норм";
            }
        }
        
        public NormsSetCommand(CadLib5dPluginForm pluginForm)
        {
            _pluginForm = pluginForm;
        }

        public Command5dResult Execute()
        {
            // Checked before any library or selection access; in this mode the command is refused
            // as Cancelled.
            if (Valbevel.Common5d.Utils.RegistryTools.IsAutonomusMode())
            {
                MessageBox.Show("Модуль назначения сметных норм не установлен. Команда недоступна!", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return Command5dResult.Cancelled;
            }

            // Starts as Cancelled and is overwritten by each step, so the value returned is that
            // of the last step reached.
            Command5dResult executionResult = Command5dResult.Cancelled;
            try
            {
                CadLib5dMediator cadLibMediator = new CadLib5dMediator(_pluginForm.Library, _pluginForm.MainForm.UnmanagedDB);
                SelectionUtils selection = new SelectionUtils(cadLibMediator, _pluginForm.MainForm);

                List<CLibObjectInfo> objectsToExport;
                Dictionary<int, List<CLibObjectInfo>> parametricObjects;
                Dictionary<int, CLibObjectInfo> msNormObjects;

                // Whatever non-success result the selection step reports is passed straight back
                // without a message here.
                executionResult = selection.GetObjectsToSetNorms(out objectsToExport, out parametricObjects, out msNormObjects);
                if (executionResult != Command5dResult.Succeeded)
                {
                    return executionResult;
                }

                // A successful selection step can still yield nothing to export; that case ends as
                // Cancelled with a warning.
                if (!objectsToExport.Any())
                {
                    MessageBox.Show("Нет элементов для назначения сметных норм!", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return Command5dResult.Cancelled;
                }

                string xmlFilePath;
                executionResult = Export5dToTempFile(objectsToExport, parametricObjects, msNormObjects, cadLibMediator, out xmlFilePath);
                if (executionResult != Command5dResult.Succeeded)
                {
                    return executionResult;
                }

                App5dRunner runner = new App5dRunner(_pluginForm);
                // The runner's boolean maps to true → Succeeded, false → Failed.
                executionResult = runner.Run5dApp(xmlFilePath) ? Command5dResult.Succeeded : Command5dResult.Failed;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "NormsSetCommand failed");
                executionResult = Command5dResult.Failed;
            }

            return executionResult;
        }

        /// <summary>
        /// Builds the path from the temp folder in the registry and a fresh GUID plus ".xml", so
        /// repeated runs write separate files. The path is assigned before exporting, so the out
        /// value is set even when the export reports failure.
        /// </summary>
        private Command5dResult Export5dToTempFile(List<CLibObjectInfo> objectsToExport,
            Dictionary<int, List<CLibObjectInfo>> parametricObjects,
            Dictionary<int, CLibObjectInfo> msNormObjects,
            CadLib5dMediator cadLibMediator,
            out string xmlFilePath)
        {
            string tempFolderPath = RegistryTools.GetTempPathFromRegistry();
            string tempFileName = $"{Guid.NewGuid()}.xml";

            xmlFilePath = Path.Combine(tempFolderPath, tempFileName);

            ElementsExporter exporter = new ElementsExporter(cadLibMediator);
            return exporter.ExportElementsTo5dXml(objectsToExport, parametricObjects, msNormObjects, xmlFilePath);

        }
    }
}
