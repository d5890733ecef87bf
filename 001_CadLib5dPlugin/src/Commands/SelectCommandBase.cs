using System;
using System.Collections.Generic;
using System.Linq;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Settings;
using CADLibKernel;

namespace CadLib5dPlugin.Commands
{
    /// <summary>
    /// A command that makes the objects a query finds the host's selection.
    /// </summary>
    abstract class SelectCommandBase
    {
        protected readonly CadLib5dPluginForm _pluginForm;
        protected readonly CadLib5dMediator _cadLibMediator;

        protected SelectCommandBase(CadLib5dPluginForm pluginForm)
        {
            _pluginForm = pluginForm;
            _cadLibMediator = new CadLib5dMediator(pluginForm.Library, pluginForm.MainForm.UnmanagedDB);
        }

        /// <summary>
        /// The objects that select commands search: null (the whole model), or, when
        /// honourCurrentView is set and the plug-in works on the current view only, the objects of
        /// the current view.
        /// </summary>
        protected List<CLibObjectInfo> GetSourceObjects(bool honourCurrentView)
        {
            return honourCurrentView && XmlSettings.Settings.CurrentViewOnly
                ? _cadLibMediator.GetCurrentViewObjects(!XmlSettings.Settings.TopLevelOnly)
                : null;
        }

        /// <summary>
        /// The ids of the objects that the query finds among the source objects.
        /// </summary>
        protected IEnumerable<int> GetObjectIds(Func<List<CLibObjectInfo>, IEnumerable<CLibObjectInfo>> query, bool honourCurrentView)
        {
            return query(GetSourceObjects(honourCurrentView)).Select(obj => obj.idObject).ToList();
        }

        protected Command5dResult MakeSelection(IEnumerable<int> objectIds)
        {
            new SelectionUtils(_cadLibMediator, _pluginForm.MainForm).SetSelectedObjects(objectIds);
            return Command5dResult.Succeeded;
        }
    }
}
