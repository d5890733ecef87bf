/*
 * A modal WinForms dialog that edits a list of mappings from work-schedule columns to cost
 * indicators. The constructor clones the incoming mappings, so nothing the caller holds changes
 * until GetMappings hands back fresh clones. The grid is bound to the working list through a
 * BindingSource. Selecting a row fills the checklist with indicators of the same Type, and each
 * toggle or row switch writes the checked names back into the mapping that list was built for. Add
 * and Edit go through a small validating sub-form; Edit and Delete only touch rows whose SysName
 * starts with the managed prefix.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CadLib5dPlugin.Settings;
using CadLib5dPlugin.WorkSchedule;

namespace CadLib5dPlugin.Views
{
    internal sealed class WorkScheduleTransferDialog : Form
    {
        /// <summary>
        /// Marks rows this dialog may edit or delete. New rows start with it, and edited system
        /// names must begin with it, ignoring case.
        /// </summary>
        private const string ManagedSysNamePrefix = "5D_Smeta_";
        private readonly List<WorkScheduleCostIndicator> _indicators;
        private readonly List<WorkScheduleCostMappingSetting> _mappings;
        private readonly BindingSource _bindingSource = new BindingSource();
        private readonly DataGridView _grid = new DataGridView();
        private readonly CheckedListBox _costsList = new CheckedListBox();
        /// <summary>
        /// The mapping whose indicators are currently shown in _costsList. SaveCheckedCosts writes
        /// to this one rather than to the grid's current row, because when SelectionChanged fires
        /// the current row has already moved on.
        /// </summary>
        private WorkScheduleCostMappingSetting _costsListMapping;
        /// <summary>
        /// Set while LoadCheckedCosts fills the list, so the ItemCheck events raised by
        /// SetItemChecked do not save a half-built state.
        /// </summary>
        private bool _isLoadingCheckedCosts;

        public WorkScheduleTransferDialog(IEnumerable<WorkScheduleCostMappingSetting> mappings, IEnumerable<WorkScheduleCostIndicator> indicators)
        {
            // Null inputs become empty lists.
            _mappings = (mappings ?? Enumerable.Empty<WorkScheduleCostMappingSetting>()).Select(Clone).ToList();
            _indicators = (indicators ?? Enumerable.Empty<WorkScheduleCostIndicator>()).ToList();
            InitializeComponent();
            Bind();
        }

        /// <summary>
        /// Flushes the checklist first so the last change on the current row is included. Returns
        /// clones, so later edits in the dialog cannot reach the returned list.
        /// </summary>
        public List<WorkScheduleCostMappingSetting> GetMappings()
        {
            SaveCheckedCosts();
            return _mappings.Select(Clone).ToList();
        }

        /// <summary>
        /// Lays out the grid with Add/Edit/Delete on the left (58%), the indicator checklist on the
        /// right (42%) and an OK/Cancel footer spanning both columns. The fourth grid column has no
        /// DataPropertyName; its text comes from Grid_CellFormatting. OK has no DialogResult of its
        /// own, so OnOk can keep the dialog open.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Передача стоимостей в график работ";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            Width = 920;
            Height = 560;
            MinimumSize = new Size(760, 460);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _grid.Dock = DockStyle.Fill;
            _grid.AutoGenerateColumns = false;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Caption", HeaderText = "Столбец графика работ", FillWeight = 42, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SysName", HeaderText = "Системное имя", FillWeight = 35, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Type", HeaderText = "Тип", FillWeight = 16, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Сметные показатели", FillWeight = 45, ReadOnly = true });
            _grid.SelectionChanged += (_, __) => LoadCheckedCosts();
            _grid.CellFormatting += Grid_CellFormatting;

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.Controls.Add(_grid, 0, 0);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
            AddButton(buttons, "Добавить", OnAdd);
            AddButton(buttons, "Исправить", OnEdit);
            AddButton(buttons, "Удалить", OnDelete);
            left.Controls.Add(buttons, 0, 1);

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.Controls.Add(new Label { Text = "Сметные показатели", Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 0, 0, 4) }, 0, 0);
            _costsList.Dock = DockStyle.Fill;
            _costsList.CheckOnClick = true;
            _costsList.ItemCheck += CostsList_ItemCheck;
            right.Controls.Add(_costsList, 0, 1);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, AutoSize = true };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var footerButtons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Right };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, MinimumSize = new Size(90, 0) };
            var ok = new Button { Text = "ОК", MinimumSize = new Size(90, 0) };
            ok.Click += OnOk;
            footerButtons.Controls.Add(cancel);
            footerButtons.Controls.Add(ok);
            footer.Controls.Add(footerButtons, 0, 0);

            root.Controls.Add(left, 0, 0);
            root.Controls.Add(right, 1, 0);
            root.Controls.Add(footer, 0, 1);
            root.SetColumnSpan(footer, 2);
            Controls.Add(root);
            AcceptButton = ok;
            CancelButton = cancel;
            Shown += (s, e) =>
            {
                BringToFront();
                Activate();
            };
        }

        /// <summary>
        /// Saves pending checks first so the emptiness test sees the current state. If rows "A" and
        /// "B" have no indicators, the warning lists "A", "B"; answering anything but Yes keeps the
        /// dialog open.
        /// </summary>
        private void OnOk(object sender, EventArgs e)
        {
            SaveCheckedCosts();
            var emptyMappings = _mappings.Where(m => m.CostNames == null || !m.CostNames.Any()).ToList();
            if (emptyMappings.Any())
            {
                var names = string.Join(", ", emptyMappings.Select(m => "\"" + m.Caption + "\""));
                var msg = "Для следующих колонок не заданы сметные показатели: " + names + ".\n\nПродолжить без них?\n(Данные для этих колонок записаны не будут.)";
                if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Bind()
        {
            _bindingSource.DataSource = _mappings;
            _grid.DataSource = _bindingSource;
            // After binding, the current position is the first row (if any), so the checklist
            // starts with that row's indicators.
            LoadCheckedCosts();
        }

        /// <summary>
        /// Indices 2 and 3 are positions in the column order added in InitializeComponent, so
        /// reordering the columns there means changing them here too. Column 3 joins display names
        /// with "+", falling back to the stored name when no indicator matches it
        /// case-insensitively. For example, names ["a", "x"] with indicator "a" displayed as
        /// "Alpha" render as "Alpha+x".
        /// </summary>
        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || (e.ColumnIndex != 2 && e.ColumnIndex != 3))
            {
                return;
            }

            var mapping = _grid.Rows[e.RowIndex].DataBoundItem as WorkScheduleCostMappingSetting;
            if (mapping == null)
            {
                return;
            }

            if (e.ColumnIndex == 2)
            {
                e.Value = mapping.Type == WorkScheduleColumnType.Number ? "Число" : "Текст";
                e.FormattingApplied = true;
            }
            else if (e.ColumnIndex == 3)
            {
                var names = (mapping.CostNames ?? new List<string>()).Select(name =>
                    _indicators.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? name);
                e.Value = string.Join("+", names);
                e.FormattingApplied = true;
            }
        }

        /// <summary>
        /// Saves the previous row's checks before clearing, then lists only indicators whose Type
        /// equals the row's Type. An item is checked when a stored name matches either the
        /// indicator's Name or its DisplayName, ignoring case. With no current row,
        /// _costsListMapping becomes null and later saves do nothing.
        /// </summary>
        private void LoadCheckedCosts()
        {
            SaveCheckedCosts();
            _isLoadingCheckedCosts = true;
            try
            {
                _costsList.Items.Clear();
                var mapping = CurrentMapping;
                _costsListMapping = mapping;
                if (mapping == null)
                {
                    return;
                }

                var checkedNames = new HashSet<string>(mapping.CostNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                foreach (var indicator in _indicators.Where(item => item.Type == mapping.Type))
                {
                    var index = _costsList.Items.Add(indicator.DisplayName);
                    // SetItemChecked raises ItemCheck; the loading flag stops that event from
                    // saving.
                    _costsList.SetItemChecked(index, checkedNames.Contains(indicator.Name) || checkedNames.Contains(indicator.DisplayName));
                }
            }
            finally
            {
                _isLoadingCheckedCosts = false;
            }
        }

        /// <summary>
        /// ItemCheck fires before the box's state changes, so the event args are passed on to
        /// supply the new value for the toggled item.
        /// </summary>
        private void CostsList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_isLoadingCheckedCosts)
            {
                return;
            }

            SaveCheckedCosts(e);
        }

        /// <summary>
        /// Rebuilds CostNames from scratch as indicator Names. It uses pendingCheck.NewValue for
        /// the item being toggled and the current state for every other item. Items are matched
        /// back to indicators by exact DisplayName; the first match wins, and unmatched items are
        /// dropped. An empty list returns early, so a row whose Type has no indicators keeps its
        /// stored names.
        /// </summary>
        private void SaveCheckedCosts(ItemCheckEventArgs pendingCheck = null)
        {
            var mapping = _costsListMapping;
            if (mapping == null || _costsList.Items.Count == 0)
            {
                return;
            }

            var selectedNames = new List<string>();
            for (var i = 0; i < _costsList.Items.Count; i++)
            {
                var checkState = pendingCheck != null && pendingCheck.Index == i
                    ? pendingCheck.NewValue
                    : (_costsList.GetItemChecked(i) ? CheckState.Checked : CheckState.Unchecked);
                if (checkState != CheckState.Checked)
                {
                    continue;
                }

                var item = _costsList.Items[i] as string;
                var indicator = _indicators.FirstOrDefault(value => value.DisplayName == item);
                if (indicator != null)
                {
                    selectedNames.Add(indicator.Name);
                }
            }

            mapping.CostNames = selectedNames;
            // Repaints so column 3 shows the new names.
            _grid.Invalidate();
        }

        /// <summary>
        /// A new row starts as Number with the bare prefix as SysName. It is added only if the
        /// sub-form validates; it is then selected and its indicator list loaded.
        /// </summary>
        private void OnAdd(object sender, EventArgs e)
        {
            var mapping = new WorkScheduleCostMappingSetting
            {
                Caption = "Новая колонка",
                SysName = ManagedSysNamePrefix,
                Type = WorkScheduleColumnType.Number,
                CostNames = new List<string>()
            };
            if (EditMapping(mapping, true))
            {
                _mappings.Add(mapping);
                _bindingSource.ResetBindings(false);
                _bindingSource.Position = _mappings.Count - 1;
                LoadCheckedCosts();
            }
        }

        /// <summary>
        /// Edits a clone so a cancelled or rejected sub-form leaves the row unchanged. Only Caption
        /// and SysName are copied back, since type editing is disabled for existing rows. The
        /// original is passed as the duplicate scope so its own SysName is not counted against it.
        /// </summary>
        private void OnEdit(object sender, EventArgs e)
        {
            var mapping = CurrentMapping;
            if (mapping == null)
            {
                return;
            }
            if (!IsManaged(mapping))
            {
                MessageBox.Show(this, "Исправлять можно только колонки с системным именем 5D_Smeta_.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var copy = Clone(mapping);
            if (EditMapping(copy, false, mapping))
            {
                mapping.Caption = copy.Caption;
                mapping.SysName = copy.SysName;
                _bindingSource.ResetBindings(false);
            }
        }

        /// <summary>
        /// After removal the checklist is reloaded for whichever row the binding source now points
        /// at.
        /// </summary>
        private void OnDelete(object sender, EventArgs e)
        {
            var mapping = CurrentMapping;
            if (mapping == null)
            {
                return;
            }
            if (!IsManaged(mapping))
            {
                MessageBox.Show(this, "Удалять можно только колонки с системным именем 5D_Smeta_.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _mappings.Remove(mapping);
            _bindingSource.ResetBindings(false);
            LoadCheckedCosts();
        }

        /// <summary>
        /// Shows a modal form for caption, system name and type; the type box is enabled only when
        /// allowTypeEdit is true. Returns false on cancel, or after a warning when a check fails
        /// (blank fields, missing prefix, duplicate SysName); the typed input is then discarded.
        /// Trimmed values are written into mapping only on success.
        /// </summary>
        private bool EditMapping(WorkScheduleCostMappingSetting mapping, bool allowTypeEdit, WorkScheduleCostMappingSetting duplicateScopeItem = null)
        {
            using var dlg = new Form();
            using var captionBox = new TextBox();
            using var sysBox = new TextBox();
            using var typeBox = new ComboBox();
            dlg.Text = allowTypeEdit ? "Добавить столбец графика работ" : "Исправить столбец графика работ";
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MinimizeBox = false;
            dlg.MaximizeBox = false;
            dlg.ShowIcon = false;
            dlg.Width = 430;
            dlg.Height = allowTypeEdit ? 220 : 190;

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8), ColumnCount = 2, RowCount = 4 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            captionBox.Text = mapping.Caption;
            captionBox.Dock = DockStyle.Fill;
            sysBox.Text = mapping.SysName;
            sysBox.Dock = DockStyle.Fill;
            typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            typeBox.Items.Add("Число");
            typeBox.Items.Add("Текст");
            typeBox.SelectedIndex = mapping.Type == WorkScheduleColumnType.Number ? 0 : 1;
            typeBox.Enabled = allowTypeEdit;
            typeBox.Dock = DockStyle.Left;
            table.Controls.Add(new Label { Text = "Название:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            table.Controls.Add(captionBox, 1, 0);
            table.Controls.Add(new Label { Text = "Системное имя:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            table.Controls.Add(sysBox, 1, 1);
            table.Controls.Add(new Label { Text = "Тип:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
            table.Controls.Add(typeBox, 1, 2);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, MinimumSize = new Size(90, 0) };
            var ok = new Button { Text = "ОК", DialogResult = DialogResult.OK, MinimumSize = new Size(90, 0) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            table.Controls.Add(buttons, 0, 3);
            table.SetColumnSpan(buttons, 2);
            dlg.Controls.Add(table);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;

            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(captionBox.Text) || string.IsNullOrWhiteSpace(sysBox.Text))
            {
                MessageBox.Show(this, "Заполните название и системное имя.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!sysBox.Text.StartsWith(ManagedSysNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Системное имя должно начинаться с 5D_Smeta_.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // A row being added is not yet in _mappings, so any match is a real duplicate. For an
            // edited clone, the original row must be skipped, which duplicateScopeItem provides.
            if (HasDuplicateSysName(_mappings, duplicateScopeItem ?? mapping, sysBox.Text))
            {
                MessageBox.Show(this, "Колонка с таким системным именем уже есть.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            mapping.Caption = captionBox.Text.Trim();
            mapping.SysName = sysBox.Text.Trim();
            mapping.Type = typeBox.SelectedIndex == 0 ? WorkScheduleColumnType.Number : WorkScheduleColumnType.Text;
            return true;
        }

        /// <summary>
        /// Null when the grid has no rows.
        /// </summary>
        private WorkScheduleCostMappingSetting CurrentMapping => _bindingSource.Current as WorkScheduleCostMappingSetting;

        /// <summary>
        /// Rows without the prefix are refused by Edit and Delete, though their indicators can
        /// still be checked.
        /// </summary>
        private static bool IsManaged(WorkScheduleCostMappingSetting mapping)
        {
            return !string.IsNullOrWhiteSpace(mapping.SysName) && mapping.SysName.StartsWith(ManagedSysNamePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Skips current by reference and compares case-insensitively, trimming only the candidate
        /// name. A blank name never counts as a duplicate.
        /// </summary>
        private static bool HasDuplicateSysName(IEnumerable<WorkScheduleCostMappingSetting> mappings, WorkScheduleCostMappingSetting current, string sysName)
        {
            if (string.IsNullOrWhiteSpace(sysName))
            {
                return false;
            }
            return (mappings ?? Enumerable.Empty<WorkScheduleCostMappingSetting>()).Where(mapping => mapping != current)
                .Any(mapping => string.Equals(mapping.SysName, sysName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// CostNames is copied into a new list, so changes to one copy's list leave the other
        /// alone; null becomes an empty list.
        /// </summary>
        private static WorkScheduleCostMappingSetting Clone(WorkScheduleCostMappingSetting source)
        {
            return new WorkScheduleCostMappingSetting
            {
                Caption = source.Caption,
                SysName = source.SysName,
                Type = source.Type,
                CostNames = source.CostNames?.ToList() ?? new List<string>()
            };
        }

        /// <summary>
        /// Creates an auto-sized button at least 90 px wide, wires its Click handler and appends it
        /// to parent.
        /// </summary>
        private static void AddButton(Control parent, string text, EventHandler handler)
        {
            var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(90, 0) };
            button.Click += handler;
            parent.Controls.Add(button);
        }
    }
}
