/*
 * Removes cost indicators from the current document. Execute first checks that some object carries
 * costs and stops with Cancelled if none does. The current selection sets the scope: the selected
 * objects if there are any, otherwise every object with costs. After a Yes/No confirmation,
 * CostsImporter removes the costs. Only the remove-all path also drops the document's cost
 * parameter definitions. Exceptions are logged and give Failed.
 */
using System;
using System.Linq;
using CadLib5dPlugin.Costs;
using CadLib5dPlugin.CadLibUtils;
using Valbevel.Common5d;
using System.Windows.Forms;

namespace CadLib5dPlugin.Commands
{
    using MessageBox = System.Windows.Forms.MessageBox;

    internal class CostsRemoveCommand : ICommand5d
    {
        private readonly CadLib5dPluginForm _pluginForm;

        public string DisplayName => "Удалить сметные показатели";

        public CostsRemoveCommand(CadLib5dPluginForm pluginForm)
        {
            _pluginForm = pluginForm;
        }

        public Command5dResult Execute()
        {
            try
            {
                var mediator = new CadLib5dMediator(_pluginForm.Library, _pluginForm.MainForm.UnmanagedDB);
                var objectsWithCosts = mediator.GetObjectsWithCosts();
                // Having nothing to remove is reported as information and returns Cancelled rather
                // than Failed.
                if (!objectsWithCosts.Any())
                {
                    MessageBox.Show("В проекте не найдены элементы со сметными показателями!",
                        Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return Command5dResult.Cancelled;
                }

                var selectionUtils = new SelectionUtils(mediator, _pluginForm.MainForm);
                var selectedObjects = selectionUtils.GetSelectedObjects();
                // The selection is checked before the prompt so its wording matches the scope that
                // will be removed.
                var hasSelectedObjects = selectedObjects.Any();

                // Button2 (No) is the default, so pressing Enter does not remove anything.
                var confirmRemoveResult =
                    MessageBox.Show(hasSelectedObjects
                            ? "Удалить сметные показатели для выбранных элементов?"
                            : "Удалить ВСЕ сметные показатели для проекта?",
                        Constants.ProductName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (confirmRemoveResult != DialogResult.Yes)
                {
                    return Command5dResult.Cancelled;
                }

                var importer = new CostsImporter(mediator);
                if (hasSelectedObjects)
                {
                    // Only the selected objects are passed, so parameter definitions stay in place
                    // on this path.
                    importer.RemoveCosts(selectedObjects);
                }
                else
                {
                    // This path covers every object found with costs, after which the definitions
                    // can go as well.
                    importer.RemoveCosts(objectsWithCosts);

                    // remove definition of specific costs attributes defined for document
                    mediator.RemoveCostsParamDefs();
                }

                return Command5dResult.Succeeded;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"{DisplayName} failed");
                return Command5dResult.Failed;
            }
        }
    }
}
