using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.Settings;
using CadLib5dPlugin.ViewModels;
using CADLibKernel;
using CSProject3D;
using Valbevel.CommonUI.Utils;

namespace CadLib5dPlugin.CadLibUtils
{
    /// <summary>
    /// The host's selection as library objects.
    /// </summary>
    internal class SelectionUtils
    {
        private readonly CadLib5dMediator _cadLibMediator;
        private readonly MainForm _mainForm;

        public SelectionUtils(CadLib5dMediator cadLibMediator, MainForm mainForm)
        {
            _cadLibMediator = cadLibMediator;
            _mainForm = mainForm;
        }

        /// <summary>
        /// The selected objects; empty when nothing is selected.
        /// </summary>
        public List<CLibObjectInfo> GetSelectedObjects()
        {
            var ids = _mainForm.GetSelectedObjectIds();
            return ids.Any() ? _cadLibMediator.Library.GetLibraryObjects(ids).ToList() : new List<CLibObjectInfo>();
        }

        /// <summary>
        /// Makes exactly these objects the host's selection.
        /// </summary>
        public void SetSelectedObjects(IEnumerable<int> objectIds)
        {
            _mainForm.SetSelectedObjectIds(objectIds);
        }

        /// <summary>
        /// The distinct UIDs of a text file, one a line; blank and unreadable lines are skipped.
        /// </summary>
        public static List<Guid> GetUniqueIdsFromFile(string filePath)
        {
            return File.ReadAllLines(filePath)
                .Select(line => Guid.TryParse(line.Trim(), out var uid) ? uid : Guid.Empty)
                .Where(uid => uid != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The user chooses among the selected objects (all objects when none is selected) in the
        /// norms selection window; the choice is then extended with the objects' children: the
        /// parametric chains and the model-studio norm objects come back apart.
        /// </summary>
        public Command5dResult GetObjectsToSetNorms(out List<CLibObjectInfo> objects,
            out Dictionary<int, List<CLibObjectInfo>> parametricObjects,
            out Dictionary<int, CLibObjectInfo> msNormObjects)
        {
            objects = new List<CLibObjectInfo>();
            parametricObjects = new Dictionary<int, List<CLibObjectInfo>>();
            msNormObjects = new Dictionary<int, CLibObjectInfo>();

            var selectedObjects = GetSelectedObjects();
            var sourceObjects = selectedObjects.Any()
                ? selectedObjects
                : _cadLibMediator.GetAllPhysicalObjects(!XmlSettings.Settings.TopLevelOnly);
            var vm = new SelectNormsViewModel(_cadLibMediator, sourceObjects, _cadLibMediator.GetCurrentViewObjectIds(),
                XmlSettings.Settings.CurrentViewOnly);
            vm.View.SetParentProcessMainWindowAsOwner();
            if (!vm.ShowDialog())
                return Command5dResult.Cancelled;

            objects = _cadLibMediator.ExtendSelectionWithChildren(vm.SelectedObjects, out parametricObjects, out msNormObjects);
            return Command5dResult.Succeeded;
        }
    }
}
