// Stand-in of the CAD host (not the host itself): the host's main window. It lists the model's
// objects with their parameters; the list's multi-selection is the host selection. A second tab
// shows the works of the work-management module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CADLib;
using CADLib.Controls.WorkMgmt;
using CADLibKernel;
using CADLibWorkMgmt;
using mstManagedAPI;

namespace CSProject3D
{
    /// <summary>The docked works window.</summary>
    public class WorkMgmtCtl3D : TabPage
    {
        public WorkMgmtControl workMgmtControl1 = new WorkMgmtControl { Dock = DockStyle.Fill };

        public WorkMgmtCtl3D() : base("Работы")
        {
            Controls.Add(workMgmtControl1);
        }
    }

    public class MainForm : Form
    {
        private readonly CADLibrary _library;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly ListView _objects = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false,
        };

        // The works module's parts, where the host keeps them (the plug-in reads them by reflection).
        private WorkMgmtModel mWorkMgmtModel;
        private WorkGanttView mWorkGanttView;
        private WorkMgmtCtl3D mWorkMgmtCtl3D = new WorkMgmtCtl3D();
        public WorkMgmtAdapter WorkMgmtAdapter = new WorkMgmtAdapter();
        private bool _selecting;

        public MainForm(CADLibrary library)
        {
            _library = library;
            UnmanagedDB = new LibDatabase(library.Store);
            Text = "CAD host stand-in - " + library.GetProjectName() + " (" + library.Store.Path + ")";
            Width = 1100;
            Height = 600;

            foreach (var (column, width) in new[] { ("Id", 40), ("Имя", 200), ("Категория", 140), ("Родитель", 70), ("UID", 260), ("Параметры", 900) })
                _objects.Columns.Add(column, width);
            var objectsPage = new TabPage("Объекты");
            objectsPage.Controls.Add(_objects);
            _tabs.TabPages.Add(objectsPage);
            _tabs.TabPages.Add(mWorkMgmtCtl3D);
            Controls.Add(_tabs);

            ShowObjects();
            loadWorkData();
            _objects.SelectedIndexChanged += (s, e) =>
            {
                if (!_selecting)
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
            };
            library.Store.Changed += (s, e) =>
            {
                if (InvokeRequired)
                    Invoke(new Action(ShowModel));
                else
                    ShowModel();
            };
        }

        public LibDatabase UnmanagedDB { get; }

        /// <summary>Raised once after each change of the host selection.</summary>
        public event EventHandler SelectionChanged;

        /// <summary>Ids of the objects selected in the list.</summary>
        public int[] GetSelectedObjectIds() => _objects.Items.Cast<ListViewItem>().Where(i => i.Selected).Select(i => (int)i.Tag).ToArray();

        /// <summary>Selects exactly the listed objects that have these ids.</summary>
        public void SetSelectedObjectIds(IEnumerable<int> objectIds)
        {
            var ids = new HashSet<int>(objectIds);
            _selecting = true;
            foreach (ListViewItem item in _objects.Items)
                item.Selected = ids.Contains((int)item.Tag);
            _selecting = false;
            _objects.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Selected)?.EnsureVisible();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ShowModel()
        {
            ShowObjects();
            mWorkGanttView?.updateCustomColumns();
            mWorkMgmtCtl3D.workMgmtControl1.Refresh();
        }

        private void ShowObjects()
        {
            var store = _library.Store;
            var selected = new HashSet<int>(GetSelectedObjectIds());
            _selecting = true;
            _objects.BeginUpdate();
            _objects.Items.Clear();
            foreach (var obj in store.Objects)
            {
                var parameters = obj.Values.Select(v =>
                {
                    var def = store.FindParamDef(v.Key);
                    var unit = store.MeasureUnits.FirstOrDefault(u => (int?)u.Attribute("idMeasureUnit") == def?.MeasureUnitBase);
                    return (def?.Caption ?? def?.Name) + " = " + v.Value.Text + (unit != null ? " " + (string)unit.Attribute("shortname") : string.Empty);
                });
                var item = new ListViewItem(new[]
                {
                    obj.Id.ToString(CultureInfo.InvariantCulture),
                    obj.Name,
                    store.FindCategory(obj.Category)?.Caption,
                    obj.Parent > 0 ? obj.Parent.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    obj.Uid.ToString(),
                    string.Join("; ", parameters),
                }) { Tag = obj.Id };
                _objects.Items.Add(item);
                item.Selected = selected.Contains(obj.Id);
            }

            _objects.EndUpdate();
            _selecting = false;
            if (!selected.SetEquals(GetSelectedObjectIds()))
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            if (_library is CAD3DLibrary library3D)
                library3D.ShownObjectIds = new HashSet<int>(store.Objects.Select(o => o.Id));
        }

        /// <summary>(Re)reads the works model and gives it to the works window.</summary>
        private void loadWorkData()
        {
            mWorkMgmtModel = new WorkMgmtModel(_library.Store);
            WorkMgmtAdapter.WorkModel = mWorkMgmtModel;
            mWorkGanttView = new WorkGanttView(mWorkMgmtModel);
            mWorkMgmtCtl3D.workMgmtControl1.SetView(mWorkGanttView);
        }

        private void SwitchToWorksView()
        {
            _tabs.SelectedTab = mWorkMgmtCtl3D;
        }
    }
}
