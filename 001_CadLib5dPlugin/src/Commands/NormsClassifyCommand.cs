/*
 * Lets the user tag the currently selected project objects with a norms classification value
 * picked in a dialog. Execute reads the selection and the classification parameter name from
 * settings, then ensures the library parameter before any value is read or written. It collects
 * the classifier values already on the selected objects, opens the dialog seeded with them, the
 * object count and a classifier path, and passes the chosen item's id to SaveClassification. The
 * classifier path confirmed in the dialog is kept in a static field, so later runs in the same
 * process reopen it instead of the settings default.
 */
using System;
using CADLibKernel;
using Valbevel.Common5d;
using Valbevel.Common5d.UI.NormsClassifier.Views;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CADLib;
using Valbevel.Common5d.UI.NormsClassifier.ViewModels;
using CadLib5dPlugin.CadLibExtensions;
using Valbevel.CommonUI.Utils;
using CadLib5dPlugin.CadLibUtils;
using Serilog;
using Valbevel.Common5d.Utils;

namespace CadLib5dPlugin.Commands
{
    class NormsClassifyCommand : ICommand5d
    {
        /// <summary>
        /// Static, so it is shared by every instance for the life of the process; empty means
        /// nothing has been confirmed yet.
        /// </summary>
        private static string _sessionClassificatorPath = string.Empty;
        private CadLib5dPluginForm _pluginForm;

        public Command5dResult Execute()
        {
            CadLib5dMediator cadLibMediator = new CadLib5dMediator(_pluginForm.Library, _pluginForm.MainForm.UnmanagedDB);
            SelectionUtils selection = new SelectionUtils(cadLibMediator, _pluginForm.MainForm);

            List<CLibObjectInfo> selectedObjects = selection.GetSelectedObjects();
            // An empty selection stops the command before settings or the library are touched.
            if (!selectedObjects.Any())
            {
                MessageBox.Show("Не выбрано элементов в проекте!", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return Command5dResult.Cancelled;
            }

            string classificationParameterName = SettingsInterop.GetClassificationParameterName();
            // Both null and empty count as missing, and the command ends as Cancelled rather than
            // Failed.
            if (string.IsNullOrEmpty(classificationParameterName))
            {
                MessageBox.Show("Параметр Autoset не найден!", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return Command5dResult.Cancelled;
            }

            _pluginForm.Library.EnsureParameterExists(Constants.NormsName, Constants.Norms5dClassifyParamName, classificationParameterName, false);

            List<string> classificatorValues = cadLibMediator.GetClassificatorValuesFromObjects(selectedObjects);

            // On the first run the field is empty, so the default path from settings is used;
            // after a confirmed dialog the path chosen there is used instead.
            string classificatorPath = string.IsNullOrEmpty(_sessionClassificatorPath) ? SettingsInterop.GetDefaultClassificatorPath() : _sessionClassificatorPath;

            ClassificationWindowViewModel vm = new ClassificationWindowViewModel(classificatorValues, selectedObjects.Count, classificatorPath);
            vm.View.SetParentProcessMainWindowAsOwner();

            // The path is remembered only when the dialog is confirmed and an item is selected;
            // cancelling keeps the previous session path.
            if (vm.ShowDialog() && vm.SelectedItem != null)
            {
                _sessionClassificatorPath = vm.Classificator;
                return SaveClassification(_pluginForm.Library, selectedObjects, vm.SelectedItem.Model.Id);
            }

            return Command5dResult.Cancelled;
        }

        /// <summary>
        /// Writes the same value to each object in list order; the first exception ends the loop
        /// and is logged as Failed, and objects already written before it keep the new value.
        /// </summary>
        private Command5dResult SaveClassification(CADLibrary library, List<CLibObjectInfo> selectedObjects, string paramValue)
        {
            try
            {
                foreach (CLibObjectInfo obj in selectedObjects)
                {
                    library.SetParameter(obj, Constants.Norms5dClassifyParamName, paramValue);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Save Classification Parameter error");
                return Command5dResult.Failed;
            }

            return Command5dResult.Succeeded;
        }

        public NormsClassifyCommand(CadLib5dPluginForm pluginForm)
        {
            _pluginForm = pluginForm;
        }

        public string DisplayName
        {
            get
            {
                return "Набор норм";
            }
        }
    }
}
