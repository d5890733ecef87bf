/*
 * Holds two selection commands built on SelectCommandBase, which supplies _cadLibMediator,
 * _pluginForm, GetObjectIds and MakeSelection. SelectExcludedCommand gathers ids of objects
 * excluded from estimate calculations, adds excluded ModelStudio root ids when that setting is on,
 * and selects them. SelectFromFileCommand reads GUIDs from a text file the user picks, resolves
 * them to object ids in the open library and selects those. Both log exceptions and rethrow them
 * rather than returning Failed.
 */
using CadLib5dPlugin.CadLibUtils;
using Valbevel.Common5d;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CadLib5dPlugin.Commands
{
    class SelectExcludedCommand : SelectCommandBase, ICommand5d
    {
        public string DisplayName { get => "Выбрать исключённые"; }

        public Command5dResult Execute()
        {
            try
            {
                IEnumerable<int> objectIds = GetObjectIds(objects => _cadLibMediator.GetExcludedObjects(objects), true);

                // The extra root-object lookup runs only when the ModelStudioNorms setting is
                // enabled.
                if (CadLib5dPlugin.Settings.XmlSettings.Settings.ModelStudioNorms)
                {
                    IEnumerable<int> modelStudioRootIds = _cadLibMediator.GetExcludedModelStudioRootObjectIds();
                    if (modelStudioRootIds.Any())
                    {
                        // Union drops duplicates, so an id returned by both lookups is selected
                        // once; it is evaluated lazily, when Any and MakeSelection enumerate it.
                        objectIds = objectIds.Union(modelStudioRootIds);
                    }
                }

                // Empty after merging means nothing is excluded; the user is told and nothing is
                // selected.
                if (!objectIds.Any())
                {
                    MessageBox.Show("В модели отсутствуют элементы, исключённые из сметных расчётов", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return Command5dResult.Cancelled;
                }

                return MakeSelection(objectIds);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SelectExcluded failed");
                // A bare throw rethrows with the original stack trace, so the caller sees the
                // exception instead of a result value.
                throw;
            }
        }
        public SelectExcludedCommand(CadLib5dPluginForm pluginForm) : base(pluginForm)
        {
        }
    }
    class SelectFromFileCommand : SelectCommandBase, ICommand5d
    {

        public string DisplayName { get => "Выбрать из файла"; }

        public Command5dResult Execute()
        {
            OpenFileDialog fDialog = new OpenFileDialog();
            fDialog.Filter = "Файлы выбора элементов (*.txt)|*.txt";

            // Cancelling the dialog returns before the file is read.
            if (fDialog.ShowDialog() != DialogResult.OK)
            {
                return Command5dResult.Cancelled;
            }

            try
            {
                List<Guid> uids = SelectionUtils.GetUniqueIdsFromFile(fDialog.FileName);
                // A file that yields no GUIDs counts as Failed, not Cancelled.
                if (!uids.Any())
                {
                    Log.Error($"Файл {fDialog.FileName} не содержит идентификаторов");
                    MessageBox.Show("Не удалось прочитать идентификаторы из файла!", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return Command5dResult.Failed;
                }

                // UIDs not in this project are left out.
                IEnumerable<int> ids = uids.Select(id => (int)_pluginForm.Library.GetObjectIdByUID(id.ToString(), 0)).Where(id => id > 0).ToList();

                // Lookups returning 0 or less are dropped and the list is built once; for example,
                // three GUIDs with one unknown give two ids, and if none are known the user is
                // told they may belong to another project.
                if (!ids.Any())
                {
                    Log.Error($"Идентификаторы из файла {fDialog.FileName} не найдены");
                    MessageBox.Show("Не удалось выбрать элементы из файла!" + "\nВозможно идентификаторы принадлежат другому проекту.", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return Command5dResult.Failed;
                }

                SelectionUtils selection = new SelectionUtils(_cadLibMediator, _pluginForm.MainForm);
                // Selection is changed only after both checks pass; Succeeded is then returned
                // after the try block.
                selection.SetSelectedObjects(ids);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SelectFromFile failed");
                throw;
            }

            return Command5dResult.Succeeded;
        }

        public SelectFromFileCommand(CadLib5dPluginForm pluginForm) : base(pluginForm)
        {
        }
    }
}
