// Stand-in of the CAD host (not the host itself): the works view of the work-management module.
// The plug-in reaches it by reflection only: the view and the Gantt chart are plain objects, the
// control is a real one.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CADLibWorkMgmt;

namespace CADLib.Controls.WorkMgmt
{
    public class WorkColumn
    {
        public string Name { get; set; }
        /// <summary>The custom attribute's identity, or "X__SYSTEM" for a built-in column.</summary>
        public string Identity { get; set; }
        public AttrType DataType { get; set; }
        /// <summary>A hidden column is shown with no width; it stays hidden when the columns are rebuilt.</summary>
        public bool Visible { get; set; } = true;
    }

    /// <summary>The table of works of the current project: its columns and rows.</summary>
    public class WorkGanttView
    {
        internal WorkGanttView(WorkMgmtModel model)
        {
            Model = model;
            CurrentProject = model.Projects.First();
            updateCustomColumns();
        }

        public WorkMgmtModel Model { get; }
        public Project CurrentProject { get; }
        public List<WorkColumn> Columns { get; private set; } = new List<WorkColumn>();
        public int RowCount => CurrentProject.Works.Count;

        public bool RowExists(int row) => row >= 0 && row < RowCount;

        public Work GetWork(int row) => RowExists(row) ? CurrentProject.Works[row] : null;

        /// <summary>Rebuilds the columns: the built-in ones, then one per custom attribute.</summary>
        public void updateCustomColumns()
        {
            var columns = new List<WorkColumn>
            {
                new WorkColumn { Name = "Код", Identity = "Code__SYSTEM", DataType = AttrType.Text },
                new WorkColumn { Name = "Наименование", Identity = "Name__SYSTEM", DataType = AttrType.Text },
                new WorkColumn { Name = "Начало", Identity = "Start__SYSTEM", DataType = AttrType.Date },
                new WorkColumn { Name = "Окончание", Identity = "Finish__SYSTEM", DataType = AttrType.Date },
                new WorkColumn { Name = "Длительность, дней", Identity = "Duration__SYSTEM", DataType = AttrType.Real },
                new WorkColumn { Name = "Объекты", Identity = "Objects__SYSTEM", DataType = AttrType.Text },
            };
            columns.AddRange(CurrentProject.CustomAttributes.Select(a =>
                new WorkColumn { Name = a.Caption, Identity = a.Identity.ToString(), DataType = a.DataType }));
            foreach (var column in columns)
                column.Visible = Columns.FirstOrDefault(c => c.Identity == column.Identity)?.Visible ?? true;
            Columns = columns;
        }

        internal string GetText(Work work, WorkColumn column)
        {
            switch (column.Identity)
            {
                case "Code__SYSTEM": return work.Code;
                case "Name__SYSTEM": return work.Name;
                case "Start__SYSTEM": return work.Start.ToShortDateString();
                case "Finish__SYSTEM": return work.Finish.ToShortDateString();
                case "Duration__SYSTEM": return work.DurationDays.ToString(CultureInfo.CurrentCulture);
                case "Objects__SYSTEM": return string.Join(", ", work.ObjectIds);
            }

            var attribute = CurrentProject.CustomAttributes.FirstOrDefault(a => a.Identity.ToString() == column.Identity);
            return attribute != null && work.CustomValues.TryGetValue(attribute.Id, out var value)
                ? System.Convert.ToString(value, CultureInfo.CurrentCulture)
                : string.Empty;
        }
    }

    public class GanttChart
    {
        private readonly WorkMgmtControl _owner;

        internal GanttChart(WorkMgmtControl owner)
        {
            _owner = owner;
        }

        public WorkGanttView View => _owner.View;

        /// <summary>The view's columns, as the chart shows them.</summary>
        public List<WorkColumn> Columns => View?.Columns;

        /// <summary>The cell last clicked in the table; null before any click.</summary>
        public Gantt.CellLocation CurrentCell { get; set; }

        public void Invalidate() => _owner.Invalidate();

        public void Refresh() => _owner.Refresh();

        public void Update() => _owner.Update();
    }

    /// <summary>Shows the view as a list; Refresh reads the view again.</summary>
    public class WorkMgmtControl : UserControl
    {
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true };
        public readonly GanttChart ganttChart1;

        public WorkMgmtControl()
        {
            ganttChart1 = new GanttChart(this);
            Controls.Add(_list);
            _list.MouseClick += (s, e) =>
            {
                var hit = _list.HitTest(e.Location);
                if (hit.Item != null && hit.SubItem != null)
                    ganttChart1.CurrentCell = new Gantt.CellLocation { Column = hit.Item.SubItems.IndexOf(hit.SubItem), Row = hit.Item.Index };
            };
        }

        public WorkGanttView View { get; private set; }

        internal void SetView(WorkGanttView view)
        {
            View = view;
            Refresh();
        }

        public override void Refresh()
        {
            _list.BeginUpdate();
            _list.Columns.Clear();
            _list.Items.Clear();
            if (View != null)
            {
                foreach (var column in View.Columns)
                    _list.Columns.Add(column.Name, !column.Visible ? 0 : column.Identity == "Name__SYSTEM" ? 240 : 120);
                for (var row = 0; View.RowExists(row); row++)
                {
                    var work = View.GetWork(row);
                    _list.Items.Add(new ListViewItem(View.Columns.Select(c => View.GetText(work, c) ?? string.Empty).ToArray()));
                }
            }

            _list.EndUpdate();
            base.Refresh();
        }

        public void ResetMaximumColumnWidths()
        {
            foreach (ColumnHeader header in _list.Columns)
                if (View.Columns[header.Index].Visible)
                    header.AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
        }
    }
}

namespace Gantt
{
    /// <summary>A cell of the works table: its column and row.</summary>
    public class CellLocation
    {
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
