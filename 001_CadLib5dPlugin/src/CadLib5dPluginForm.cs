/*
 * Places the plug-in's toolbar beside the host window and sends every job along one path.
 * AddButton wraps a Func<Command5dResult> in a click handler that calls Run, and Run turns a
 * Failed result or an exception into an error box. Each job builds a fresh CadLib5dMediator from
 * the host library and database through CreateMediator, and reads or saves the shared settings
 * through XmlSettings. The norms panel gets the host's SelectionChanged event only while it is
 * open. The work-schedule transfer gathers costs, lets the user map them to columns, then hands
 * all of it to TransferCosts, which rewrites the columns and cell values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CADLib;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.Norms;
using CadLib5dPlugin.Settings;
using CadLib5dPlugin.Specifications;
using CadLib5dPlugin.ViewModels;
using CadLib5dPlugin.Views;
using CadLib5dPlugin.WorkSchedule;
using CadLib5dPlugin.Works;
using CSProject3D;
using Serilog;
using Serilog.Events;
using Valbevel.Common.Logging;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.Common5d.UI.DockablePanel.ViewModels;
using Valbevel.Common5d.UI.ViewModels;
using Valbevel.CommonUI.Utils;
using Resources = CadLib5dPlugin.Properties.Resources;

namespace CadLib5dPlugin
{
    /// <summary>
    /// The plug-in's start: the host creates it with its library and main window and shows it. Its
    /// toolbar offers every job of the plug-in; a job's failure is told with the log file's path.
    /// </summary>
    public class CadLib5dPluginForm : Form
    {
        /// <summary>
        /// VerticalStackWithOverflow stacks the buttons one per row and moves those that do not fit
        /// the window's height into the overflow drop-down. Fill makes the strip take the whole
        /// client area of the tool window.
        /// </summary>
        private readonly ToolStrip _toolStrip = new ToolStrip
        {
            Dock = DockStyle.Fill,
            LayoutStyle = ToolStripLayoutStyle.VerticalStackWithOverflow,
            GripStyle = ToolStripGripStyle.Hidden,
        };
        /// <summary>
        /// Set once in the constructor by the logger setup and only read afterwards, by Run, when a
        /// job returns Failed.
        /// </summary>
        private readonly string _logFile;
        /// <summary>
        /// Kept so ShowCurrentViewOnly can redraw its check mark and icon after each toggle. It is
        /// assigned in the constructor before ShowCurrentViewOnly is first called, which would
        /// otherwise throw NullReferenceException.
        /// </summary>
        private ToolStripButton _currentViewOnlyButton;
        // Typed as a plain Form: the panel's type needs WPF, which is loaded only once the panel
        // is opened.
        private Form _normsDockForm;

        /// <summary>
        /// Library and MainForm are set once in the constructor. Every command here is built with
        /// this form, and CreateMediator reads both on each call.
        /// </summary>
        public CADLibrary Library { get; }
        public MainForm MainForm { get; }

        public CadLib5dPluginForm(CADLibrary library, MainForm mainForm)
        {
            Library = library;
            MainForm = mainForm;
            // The logger is configured before the first Log call below and before any button
            // exists, so every job logs into the file whose path Run shows. The settings'
            // diagnostic switch lowers the minimum level from Information to Debug.
            _logFile = LogManager.SetUpLogger("5D_Смета_CadLib", null,
                XmlSettings.IsDiagnosticLoggingEnabled ? LogEventLevel.Debug : LogEventLevel.Information);
            Log.Information("CadLib5dPlugin started for project {ProjectName}", library.GetProjectName());

            Text = Constants.ProductName;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            // Location takes effect only with StartPosition Manual. The window opens with its left
            // edge on the host window's right edge, level with its top.
            StartPosition = FormStartPosition.Manual;
            Location = new Point(mainForm.Right, mainForm.Top);
            Size = new Size(370, 660);
            Controls.Add(_toolStrip);

            // Buttons appear top to bottom in the order they are added, with separators between
            // groups. AddCommand builds its command object once, here, and reuses it on every
            // click; lambda jobs such as the Run5dCommand one create their worker anew on each
            // click.
            AddCommand("Назначить сметные нормы", Resources.NormsSet_16, new NormsSetCommand(this));
            AddButton("Запустить 5D Смету", Resources.logo5d, () => new Run5dCommand().Execute(this));
            AddCommand("Набор норм (классификация)", Resources.Classification_16, new NormsClassifyCommand(this));
            _toolStrip.Items.Add(new ToolStripSeparator());
            AddCommand("Выбрать элементы с нормами", Resources.SelectWithNorms_16, new SelectWithNormsCommand(this));
            AddCommand("Выбрать элементы без норм", Resources.SelectWithoutNorms_16, new SelectWithoutNormsCommand(this));
            AddCommand("Выбрать исключённые", Resources.SelectExcluded_16, new SelectExcludedCommand(this));
            AddCommand("Выбрать из файла", Resources.SelectFromFile_16, new SelectFromFileCommand(this));
            // Added without an image; the ShowCurrentViewOnly call right after it sets the check
            // state and the matching icon from the saved setting.
            _currentViewOnlyButton = AddButton("Только текущий вид", null, ToggleCurrentViewOnly);
            ShowCurrentViewOnly();
            _toolStrip.Items.Add(new ToolStripSeparator());
            AddButton("Загрузить нормы из файла 5D/ZIP", Resources.ElementsImport_16, ImportElementsFromFile);
            AddButton("Загрузить нормы из БД", Resources.ElementsImport_16,
                () => new ElementsImporter(CreateMediator()).ImportElementsFromDatabase5d());
            AddButton("Выгрузить нормы", Resources.ElementsExport_16, ExportElements);
            AddButton("Выгрузить нормы (окно выгрузки)", Resources.ElementsExport_16, ExportElementsWithDialog);
            AddButton("Настройки", Resources.NormsSettings_16, ShowSettings);
            AddButton("Панель сметных норм", Resources.NormsPanel_16, ToggleNormsPanel);
            _toolStrip.Items.Add(new ToolStripSeparator());
            AddCommand("Загрузить сметные показатели", Resources.ImportCosts_16, new CostsImportCommand(this));
            AddCommand("Показать сметные показатели", Resources.ShowCosts_16, new CostsShowCommand(this));
            AddCommand("Удалить сметные показатели", Resources.RemoveCosts_16, new CostsRemoveCommand(this));
            _toolStrip.Items.Add(new ToolStripSeparator());
            AddButton("Передать стоимости в график работ", Resources.WorkScheduleTransfer_16, TransferCostsToWorkSchedule);
            AddButton("Добавить колонку оценочной стоимости", null, AddEstimatedCostColumn);
            AddButton("Удалить колонку оценочной стоимости", null, RemoveEstimatedCostColumn);
            AddButton("Скрыть выбранную колонку работ", null, HideSelectedWorkColumn);
            AddButton("Диагностика колонок работ", null, WriteWorkColumnsDiagnostics);
        }

        /// <summary>
        /// A new mediator for each job, built from the library and from the host's UnmanagedDB as
        /// they are at that moment; no mediator is kept between jobs.
        /// </summary>
        private CadLib5dMediator CreateMediator() => new CadLib5dMediator(Library, MainForm.UnmanagedDB);

        /// <summary>
        /// Passes the method group command.Execute, so the one command instance created in the
        /// constructor serves every click.
        /// </summary>
        private void AddCommand(string caption, Image image, ICommand5d command) => AddButton(caption, image, command.Execute);

        /// <summary>
        /// Returns the button so a caller can keep it, as the constructor does for the current-view
        /// toggle. The click lambda captures caption and job, so each button reports failures under
        /// its own caption.
        /// </summary>
        private ToolStripButton AddButton(string caption, Image image, Func<Command5dResult> job)
        {
            var button = new ToolStripButton(caption, image, (s, e) => Run(caption, job))
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                ImageAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            _toolStrip.Items.Add(button);
            return button;
        }

        /// <summary>
        /// Runs a job. Cancelled and Succeeded need no word (the jobs tell their own results); a
        /// failure, or an exception that a job lets through, is shown.
        /// </summary>
        private void Run(string caption, Func<Command5dResult> job)
        {
            try
            {
                // The job runs exactly once, inside the try. A Failed result points the user to
                // the log file; Succeeded and Cancelled show nothing here.
                if (job() == Command5dResult.Failed)
                    MessageBox.Show(this, $"Команда «{caption}» не выполнена.\nПодробности в журнале: {_logFile}",
                        Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // The exception is logged with the caption before the box appears. The box's text
                // gives ex.Message rather than the log path.
                Log.Error(ex, "{Command} failed", caption);
                MessageBox.Show(this, $"Команда «{caption}» не выполнена: {ex.Message}",
                    Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private Command5dResult ToggleCurrentViewOnly()
        {
            // ShowCurrentViewOnly rereads XmlSettings.Settings after the save, so the button shows
            // what the settings hold rather than a locally flipped flag.
            XmlSettings.SaveCurrentViewOnly(!XmlSettings.Settings.CurrentViewOnly);
            ShowCurrentViewOnly();
            return Command5dResult.Succeeded;
        }

        private void ShowCurrentViewOnly()
        {
            _currentViewOnlyButton.Checked = XmlSettings.Settings.CurrentViewOnly;
            // Checked is set first and the icon is chosen from it, so the two always agree.
            _currentViewOnlyButton.Image = _currentViewOnlyButton.Checked ? Resources.CurrentViewOnlyOn_16 : Resources.CurrentViewOnlyOff_16;
        }

        private Command5dResult ImportElementsFromFile()
        {
            using (var dialog = new OpenFileDialog { Filter = "Файлы 5D XML и ZIP (*.xml;*.zip)|*.xml;*.zip" })
            {
                // The import runs inside the using, before the dialog is disposed. On cancel the
                // conditional builds neither a mediator nor an importer.
                return dialog.ShowDialog(this) == DialogResult.OK
                    ? new ElementsImporter(CreateMediator()).ImportElementsFromFile(dialog.FileName)
                    : Command5dResult.Cancelled;
            }
        }

        /// <summary>
        /// The user chooses the elements as for assigning norms; nothing chosen ends the job.
        /// </summary>
        private Command5dResult ChooseElements(CadLib5dMediator mediator, out List<CADLibKernel.CLibObjectInfo> objects,
            out Dictionary<int, List<CADLibKernel.CLibObjectInfo>> parametricObjects,
            out Dictionary<int, CADLibKernel.CLibObjectInfo> msNormObjects)
        {
            // The three out collections come from GetObjectsToSetNorms. Because of the &&
            // short-circuit, objects is inspected only on Succeeded; a Cancelled or Failed result
            // is returned unchanged without touching it.
            var result = new SelectionUtils(mediator, MainForm).GetObjectsToSetNorms(out objects, out parametricObjects, out msNormObjects);
            if (result == Command5dResult.Succeeded && !objects.Any())
            {
                MessageBox.Show(this, "Нет элементов для выгрузки!", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // An empty choice becomes Cancelled after its own warning, so Run adds no error
                // box.
                return Command5dResult.Cancelled;
            }

            return result;
        }

        /// <summary>
        /// Exports the chosen elements to the 5D database or to a 5D XML file, as the settings say.
        /// </summary>
        private Command5dResult ExportElements()
        {
            var mediator = CreateMediator();
            // Elements are chosen before the target is known, so cancelling the save dialog later
            // throws away a selection already made.
            var result = ChooseElements(mediator, out var objects, out var parametricObjects, out var msNormObjects);
            if (result != Command5dResult.Succeeded)
                return result;

            var exporter = new ElementsExporter(mediator);
            // With the database interop type no file dialog is shown; every other type writes a 5D
            // XML file.
            if (XmlSettings.Settings.Interop5dType == NormsInteropType.Db)
                return exporter.ExportElementsToDatabase5d(objects, parametricObjects, msNormObjects);

            using (var dialog = new SaveFileDialog { Filter = "Файлы 5D XML (*.xml)|*.xml" })
            {
                return dialog.ShowDialog(this) == DialogResult.OK
                    ? exporter.ExportElementsTo5dXml(objects, parametricObjects, msNormObjects, dialog.FileName)
                    : Command5dResult.Cancelled;
            }
        }

        private Command5dResult ExportElementsWithDialog()
        {
            var mediator = CreateMediator();
            var result = ChooseElements(mediator, out var objects, out var parametricObjects, out var msNormObjects);
            if (result != Command5dResult.Succeeded)
                return result;

            // The export window opens only after elements were chosen, and the same view model is
            // then handed to ExportElementsWithNewDialog.
            var vm = new ExportSmetaViewModel();
            vm.View.SetParentProcessMainWindowAsOwner();
            if (!vm.ShowDialog())
                return Command5dResult.Cancelled;

            result = new ElementsExporter(mediator).ExportElementsWithNewDialog(objects, parametricObjects, msNormObjects, vm, out var exportedCount);
            // The count comes back through exportedCount and is shown only on Succeeded; Failed
            // goes on to Run's error box.
            if (result == Command5dResult.Succeeded)
                MessageBox.Show(this, $"Выгружено элементов: {exportedCount}", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return result;
        }

        /// <summary>
        /// On OK the settings are saved (the password encrypted for this user on this machine, the
        /// diagnostics switch and the work-schedule mappings kept) with the reports to export.
        /// </summary>
        private Command5dResult ShowSettings()
        {
            var mediator = CreateMediator();
            // The same mediator is given to the window and later to SaveSettings for
            // SetSpecsForExport.
            var vm = new SettingsWindowViewModel(mediator);
            vm.View.SetParentProcessMainWindowAsOwner();
            // Cancel leaves both the settings file and the project's report list as they were.
            if (!vm.ShowDialog())
                return Command5dResult.Cancelled;

            return SaveSettings(mediator, vm.DbConnectionSettings, vm.CategoriesSettings, vm.UploadTopLevelOnly,
                vm.IncludeModelStudioNorms, vm.GetCheckedSpecs());
        }

        /// <summary>
        /// Saves what the settings window's pages hold: the settings file, and the reports to
        /// export in the project.
        /// </summary>
        internal static Command5dResult SaveSettings(CadLib5dMediator mediator, DbConnectionSettingsViewModel dbConnectionSettings,
            CategoriesSettingsViewModel categoriesSettings, bool topLevelOnly, bool modelStudioNorms, List<SpecificationInfo> specs)
        {
            // The stored file is read only so that values can be copied across; what gets saved is
            // the new object, not the loaded one.
            var existing = XmlSettings.LoadPluginSettings();
            var settings = new Settings.Settings
            {
                Interop5dType = dbConnectionSettings.Interop5dType,
                Db5dType = dbConnectionSettings.DbType,
                Db5dConnectionString = dbConnectionSettings.GetConnectionString(out var encryptedPassword),
                Db5dPwd = encryptedPassword,
                DisabledCategories = categoriesSettings.GetDisabledCategories(),
                TopLevelOnly = topLevelOnly,
                ModelStudioNorms = modelStudioNorms,
                EnableDiagnosticLogging = existing.EnableDiagnosticLogging,
            };
            settings.PreserveWorkScheduleCostMappingsFrom(existing);
            // The file is saved before the specs. When SetSpecsForExport returns false, the new
            // settings stay saved and the result is Failed.
            XmlSettings.SavePluginSettings(settings);
            return mediator.SetSpecsForExport(specs) ? Command5dResult.Succeeded : Command5dResult.Failed;
        }

        /// <summary>
        /// Shows the norms panel beside the host, fed on each change of the host selection, or
        /// closes it.
        /// </summary>
        private Command5dResult ToggleNormsPanel()
        {
            // A non-null field means the panel is open, so a second click closes it. The
            // FormClosed handler below then clears the field, and the next click opens a new
            // panel.
            if (_normsDockForm != null)
            {
                _normsDockForm.Close();
                return Command5dResult.Succeeded;
            }

            _normsDockForm = new NormsDockForm();
            // Subscribed once per panel and removed in FormClosed. Without that removal the host
            // would keep calling UpdateNormsPanel after the panel closes, and the cast on a null
            // field would throw each time (caught and logged).
            MainForm.SelectionChanged += UpdateNormsPanel;
            _normsDockForm.FormClosed += (s, e) =>
            {
                MainForm.SelectionChanged -= UpdateNormsPanel;
                _normsDockForm = null;
            };
            // Filled once before Show, so the panel opens with the current selection instead of
            // staying empty until the next selection change.
            UpdateNormsPanel(this, EventArgs.Empty);
            // Shown modeless with the host window as owner, so it stays above the host without
            // blocking it.
            _normsDockForm.Show(MainForm);
            return Command5dResult.Succeeded;
        }

        private void UpdateNormsPanel(object sender, EventArgs e)
        {
            // Any failure is only logged, so the selection handler never shows a box and never
            // lets an exception out to the host's event.
            try
            {
                // The cast holds because the field is only ever set to a NormsDockForm or to null.
                UpdateNormsPanel(((NormsDockForm)_normsDockForm).ViewModel);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Norms panel update failed");
            }
        }

        /// <summary>
        /// Feeds the panel's view model with the norms and classification values of the host's
        /// selection.
        /// </summary>
        internal void UpdateNormsPanel(NormsPanelViewModel viewModel)
        {
            // Each call builds its own mediator and reads the host selection again.
            var mediator = CreateMediator();
            var selectedObjects = new SelectionUtils(mediator, MainForm).GetSelectedObjects();
            // Each 5D object with norms gives one NormsElementProxyEx around its single proxy;
            // objects whose GetNorms returns null are dropped. The count passed on is of all
            // selected objects: with 3 selected and 1 carrying norms, norms has 1 entry and the
            // count is 3.
            var norms = mediator.Get5dObjectsEx(selectedObjects)
                .Select(obj5d => obj5d.GetNorms())
                .Where(proxy => proxy != null)
                .Select(proxy => new NormsElementProxyEx(new List<NormsElementProxy> { proxy }))
                .ToList();
            // Model-studio norms are added after the 5D ones, and only when the setting is on.
            if (XmlSettings.Settings.ModelStudioNorms)
                norms.AddRange(mediator.GetNormsFromModelStudioFromObjects(selectedObjects));
            viewModel.Update(norms, selectedObjects.Count, mediator.GetClassificatorValuesFromObjects(selectedObjects));
        }

        /// <summary>
        /// The user maps the indicators gathered from the elements to work-schedule columns: the
        /// saved mappings and the schedule's own 5D_Smeta_ columns are offered; on OK the schedule
        /// takes them on.
        /// </summary>
        private Command5dResult TransferCostsToWorkSchedule()
        {
            // The view check comes first, so nothing is collected when the schedule is
            // unavailable.
            if (!WorkMgmtReflectionService.IsWorkScheduleViewEnabled(MainForm))
            {
                MessageBox.Show(this, WorkMgmtReflectionService.ViewUnavailableMessage, Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return Command5dResult.Cancelled;
            }

            var service = new WorkMgmtReflectionService(MainForm);
            // Costs are collected once and used twice: for the indicators offered in the dialog
            // and, after OK, for the values written.
            var costs = WorkScheduleCostsProvider.CollectObjectCosts(CreateMediator());
            var indicators = WorkScheduleCostIndicator.BuildAvailable(costs.Select(c => c.Norms));
            var mappings = XmlSettings.LoadWorkScheduleCostMappings();
            // Managed columns already in the schedule but missing from the saved mappings are
            // offered too, matched by SysName with case ignored. Such a mapping sets only caption,
            // SysName and type, and no cost names.
            mappings.AddRange(service.GetCustomColumns().Where(c => c.IsManaged && !mappings.Any(m => IsColumnOf(m, c)))
                .Select(c => new WorkScheduleCostMappingSetting { Caption = c.Caption, SysName = c.SysName, Type = c.Type }));
            using (var dialog = new WorkScheduleTransferDialog(mappings, indicators))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return Command5dResult.Cancelled;
                // Runs inside the using, before the dialog is disposed, with the mappings as the
                // user left them.
                TransferCosts(service, Library, costs, dialog.GetMappings());
            }

            return Command5dResult.Succeeded;
        }

        /// <summary>
        /// The 5D_Smeta_ columns no mapping keeps are deleted; a mapping adds its missing column and
        /// renames one of another caption. Each work gets, in each mapping with indicators, the sum
        /// (numbers) or the distinct texts of its elements' indicators, or an emptied cell when they
        /// have none. The view is refreshed and the mappings are saved for the next transfer.
        /// </summary>
        internal static void TransferCosts(WorkMgmtReflectionService service, CADLibrary library,
            List<WorkScheduleObjectCosts> costs, List<WorkScheduleCostMappingSetting> mappings)
        {
            var columns = service.GetCustomColumns();
            // Deletion uses the list read before any change. A deleted column matches no mapping,
            // so the same old list still serves the loop below.
            foreach (var column in columns.Where(c => c.IsManaged && !mappings.Any(m => IsColumnOf(m, c))))
                service.DeleteCustomColumn(column);
            foreach (var mapping in mappings)
            {
                // An existing column is found by SysName alone, and a caption change renames it in
                // place instead of deleting it and adding a new one.
                var column = columns.FirstOrDefault(c => IsColumnOf(mapping, c));
                if (column == null)
                    service.AddCustomColumn(mapping.SysName, mapping.Caption, mapping.Type);
                else if (column.Caption != mapping.Caption)
                    service.UpdateCustomColumn(column, mapping.SysName, mapping.Caption);
            }

            // Read again after the adds so that First below finds the columns just created. With
            // the old list, First would throw InvalidOperationException for each newly added
            // mapping that has cost names.
            columns = service.GetCustomColumns();
            // Costs are keyed by the object id their UID resolves to. A lookup gives an empty
            // sequence for an absent key, so a work object with no costs adds nothing.
            var normsById = costs.ToLookup(c => library.GetObjectIdByUID(c.ObjectUid, 0), c => c.Norms);
            foreach (var work in service.GetWorks())
            {
                // All norms of all objects linked to the work; an id listed twice in ObjectIds
                // contributes its norms twice.
                var norms = work.ObjectIds.SelectMany(id => normsById[id]).ToList();
                // Mappings with no cost names are skipped, so their column keeps whatever values
                // it already had.
                foreach (var mapping in mappings.Where(m => m.CostNames.Any()))
                {
                    object value = null;
                    if (mapping.Type == WorkScheduleColumnType.Number)
                    {
                        foreach (var proxy in norms)
                            foreach (var name in mapping.CostNames)
                                if (WorkScheduleCostIndicator.TryGetNumericValue(proxy, name, out var number))
                                    value = (double)(value ?? 0d) + number;
                    }
                    else
                    {
                        // Texts are gathered from all elements and names, and duplicates are
                        // dropped with case ignored, keeping the first spelling: "Concrete",
                        // "concrete" and "Steel" become "Concrete; Steel".
                        var texts = norms.SelectMany(proxy => mapping.CostNames.SelectMany(name => WorkScheduleCostIndicator.GetTextValues(proxy, name)))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        value = texts.Any() ? string.Join("; ", texts) : null;
                    }

                    // First throws if no column with the mapping's SysName exists even after the
                    // adds.
                    var target = columns.First(c => IsColumnOf(mapping, c));
                    if (value == null)
                        service.ClearCustomValue(work, target);
                    else
                        service.UpdateCustomValue(work, target, value);
                }
            }

            // Refreshed once after every write. The mappings are saved last, so if anything above
            // throws, the mappings saved before stay in place and Run shows the exception.
            service.Refresh();
            XmlSettings.SaveWorkScheduleCostMappings(mappings);
        }

        /// <summary>
        /// Columns and mappings are tied by SysName with case ignored, and captions never take
        /// part, so a column whose caption was renamed is still found.
        /// </summary>
        private static bool IsColumnOf(WorkScheduleCostMappingSetting mapping, WorkScheduleColumnInfo column) =>
            string.Equals(mapping.SysName, column.SysName, StringComparison.OrdinalIgnoreCase);

        private Command5dResult AddEstimatedCostColumn()
        {
            // False becomes Failed, so Run shows the error box with the log path.
            return WorkTableColumnManager.AddColumn(MainForm) ? Command5dResult.Succeeded : Command5dResult.Failed;
        }

        private Command5dResult RemoveEstimatedCostColumn()
        {
            // A missing column is reported here as information and returned as Cancelled, so Run
            // adds no error box.
            if (WorkTableColumnManager.RemoveColumn(MainForm))
                return Command5dResult.Succeeded;

            MessageBox.Show(this, "Колонка оценочной стоимости не найдена", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Command5dResult.Cancelled;
        }

        private Command5dResult HideSelectedWorkColumn()
        {
            // The message is shown whatever caption comes back; a null caption appears as empty
            // text in the interpolated string.
            var caption = WorkTableColumnManager.RemoveSelectedColumn(MainForm);
            MessageBox.Show(this, $"Колонка «{caption}» скрыта", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Command5dResult.Succeeded;
        }

        private Command5dResult WriteWorkColumnsDiagnostics()
        {
            var path = WorkTableColumnDiagnostics.WriteToFile(MainForm);
            MessageBox.Show(this, $"Диагностика записана в файл:\n{path}", Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return Command5dResult.Succeeded;
        }
    }
}
