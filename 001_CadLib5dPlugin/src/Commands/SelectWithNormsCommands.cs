/*
 * Two selection commands that pick elements by whether they carry estimate norms. Each one takes
 * the source objects from its base class, asks the mediator for matching ids, adjusts them for
 * model-studio norms when that setting is on, and passes the ids to MakeSelection. An empty result
 * shows a message and returns Cancelled. An exception is logged and rethrown with throw, which
 * keeps its stack, for the caller to report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Serilog;

namespace CadLib5dPlugin.Commands
{
    class SelectWithNormsCommand : SelectCommandBase, ICommand5d
    {
        public string DisplayName { get => "Выбрать элементы со сметными нормами"; }

        public Command5dResult Execute()
        {
            try
            {
                var sourceObjects = GetSourceObjects(true);
                // ToList runs the mediator query once, so the later steps work on a fixed list of
                // ids.
                IEnumerable<int> objectIds = _cadLibMediator.GetObjectIdsWithNorms(sourceObjects).ToList();

                // Model-studio roots that carry norms count when model-studio norms are on.
                if (CadLib5dPlugin.Settings.XmlSettings.Settings.ModelStudioNorms)
                    objectIds = objectIds.Union(_cadLibMediator.GetModelStudioRootObjectIdsWithNorms(sourceObjects));

                // Union has already dropped duplicates, so a root found by both queries counts
                // once. An empty set ends the command before the selection changes.
                if (!objectIds.Any())
                {
                    MessageBox.Show("В модели отсутствуют элементы со сметными нормами", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return Command5dResult.Cancelled;
                }

                return MakeSelection(objectIds);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SelectWithNorms failed");
                throw;
            }
        }

        public SelectWithNormsCommand(CadLib5dPluginForm pluginForm) : base(pluginForm)
        {
        }
    }

    class SelectWithoutNormsCommand : SelectCommandBase, ICommand5d
    {
        public string DisplayName { get => "Выбрать элементы без сметных норм"; }

        public Command5dResult Execute()
        {
            try
            {
                var sourceObjects = GetSourceObjects(true);
                IEnumerable<int> objectIds = _cadLibMediator.GetObjectIdsWithoutNorms(sourceObjects).ToList();

                // When model-studio norms are on, their norm objects and the roots that carry them
                // (ignored ones too, as for 5D norms) have norms.
                if (CadLib5dPlugin.Settings.XmlSettings.Settings.ModelStudioNorms)
                {
                    var msNormObjects = _cadLibMediator.GetModelStudioObjectsWithNorms(sourceObjects, true).ToList();
                    // Except removes both the model-studio norm objects and their parents, and
                    // yields each remaining id once: with a norm object 25 under element 10, both
                    // 25 and 10 leave the list.
                    objectIds = objectIds.Except(msNormObjects.Select(obj => obj.idObject)).Except(msNormObjects.Select(obj => obj.idParentObject));
                }

                if (!objectIds.Any())
                {
                    MessageBox.Show("В модели отсутствуют элементы без сметных норм", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return Command5dResult.Cancelled;
                }

                return MakeSelection(objectIds);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SelectWithoutNorms failed");
                throw;
            }
        }

        public SelectWithoutNormsCommand(CadLib5dPluginForm pluginForm) : base(pluginForm)
        {
        }
    }
}
