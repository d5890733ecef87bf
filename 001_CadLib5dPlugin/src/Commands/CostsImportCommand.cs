/*
 * Imports cost indicators from a user-chosen XML file into the current document. Execute asks for
 * the file, loads it with Xml5dInterop, and asks for an update mode, but only when some objects
 * already carry costs. It then runs CostsImporter from the ContentRendered handler of a modal
 * progress dialog. The result captured by that handler is turned into a command result and user
 * messages by HandleImportCostsResult. Any exception is logged and reported as Failed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Costs;
using Valbevel.Common5d;
using Valbevel.Common5d.Costs;
using Valbevel.Common5d.Costs.ErrorHandling;
using Valbevel.Common5d.UI.Costs;
using Valbevel.CommonUI.Progress;
using Valbevel.CommonUI.Utils;
using Serilog;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBoxOptions = System.Windows.Forms.MessageBoxOptions;
using MessageBox = System.Windows.Forms.MessageBox;

namespace CadLib5dPlugin.Commands
{
    internal class CostsImportCommand : ICommand5d
    {
        private CadLib5dPluginForm _pluginForm;

        public string DisplayName => "Загрузить сметные показатели";

        public CostsImportCommand(CadLib5dPluginForm pluginForm)
        {
            _pluginForm = pluginForm;
        }

        public Command5dResult Execute()
        {
            try
            {
                var openDialog = new OpenFileDialog
                {
                    Filter = "Файлы сметных показателей (*.xml)|*.xml"
                };

                // Cancelling the file dialog ends the command before anything is read.
                if (openDialog.ShowDialog() != DialogResult.OK)
                {
                    return Command5dResult.Cancelled;
                }

                var constructions = Xml5dInterop.LoadCosts(openDialog.FileName);
                // A null result from LoadCosts is the only read failure checked here; it is
                // reported as Failed, not Cancelled.
                if (constructions == null)
                {
                    MessageBox.Show("Ошибка при чтении сметных показателей из файла!",
                        Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return Command5dResult.Failed;
                }

                // Null means the user dismissed the update-mode choice, so nothing is imported.
                var updateMode = GetCostsUpdateMode();
                if (!updateMode.HasValue)
                {
                    return Command5dResult.Cancelled;
                }

                // There is one step per construction plus one more; for example, 10 constructions
                // give a maximum of 11.
                var progressDialog = new ProgressDialog()
                {
                    Title = Constants.ProductName,
                    MaxValue = constructions.ConstructionsList.Count + 1,
                    CurrentProcess = "Импорт сметных показателей..."
                };
                progressDialog.SetParentProcessMainWindowAsOwner();
                // Stays null if the handler never runs, which HandleImportCostsResult reports as
                // Cancelled.
                CostErrorDetails res = null;
                // The import starts only once the dialog has rendered, and the dialog itself is
                // passed to the importer as its progress target.
                progressDialog.ContentRendered += (sender, e) =>
                {
                    var importer = new CostsImporter(new CadLib5dMediator(_pluginForm.Library,
                        _pluginForm.MainForm.UnmanagedDB));
                    res = importer.ImportCosts(constructions, updateMode.Value, progressDialog);
                };

                // This blocks until the dialog closes, so res is read only after the handler has
                // had its chance to set it.
                progressDialog.ShowDialog();

                return HandleImportCostsResult(res);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"{DisplayName} failed");
                return Command5dResult.Failed;
            }
        }

        /// <summary>
        /// Returns Update without asking when no object has costs yet. Otherwise the result is the
        /// view's selected mode, or null unless ShowDialog returned true.
        /// </summary>
        private CostsUpdateMode? GetCostsUpdateMode()
        {
            var mediator = new CadLib5dMediator(_pluginForm.Library, _pluginForm.MainForm.UnmanagedDB);
            if (mediator.GetObjectsWithCosts().Any())
            {
                var updateCostsView = new UpdateCostsSelectionView();
                updateCostsView.SetParentProcessMainWindowAsOwner();

                return updateCostsView.ShowDialog().GetValueOrDefault()
                    ? updateCostsView.SelectedUpdateMode
                    : (CostsUpdateMode?)null;
            }

            return CostsUpdateMode.Update;
        }

        /// <summary>
        /// A null result gives Cancelled and NoCostsApplied gives Failed with an error box.
        /// Warnings still give Succeeded, after offering to copy the report.
        /// </summary>
        private static Command5dResult HandleImportCostsResult(CostErrorDetails errorDetails)
        {
            if (errorDetails == null)
            {
                return Command5dResult.Cancelled;
            }

            if (errorDetails.NoCostsApplied)
            {
                MessageBox.Show("Не удалось загрузить сметные показатели!\nНе найдено соответствий элементов в текущем документе",
                    Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return Command5dResult.Failed;
            }

            if (errorDetails.HasErrors)
            {
                var errorReport = errorDetails.ErrorReport();
                if (MessageBox.Show($"Скопировать отчёт в буфер обмена?\n\nСметные показатели загружены с предупреждениями: {errorReport}",
                        Constants.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    // The report is copied as Unicode text only when the user presses OK.
                    System.Windows.Forms.Clipboard.SetData(System.Windows.Forms.DataFormats.UnicodeText, errorReport);
                }
            }

            return Command5dResult.Succeeded;
        }
    }
}
