/*
 * Exercises the transfer of imported cost indicators onto work-schedule columns, and also the
 * column manager, the diagnostics file and the reflection helpers, all against HostModel. Each
 * transfer test imports costs per element through CostsImporter and collects them with
 * WorkScheduleCostsProvider. It then passes mappings to CadLib5dPluginForm.TransferCosts, which
 * combines the values per work into custom attribute values. The class snapshots the settings file
 * text in its constructor and writes it back in Dispose. xUnit makes a new instance for each test,
 * so every test gets this restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CadLib5dPlugin;
using CadLib5dPlugin.Costs;
using CadLib5dPlugin.Settings;
using CadLib5dPlugin.Views;
using CadLib5dPlugin.WorkSchedule;
using CadLib5dPlugin.Works;
using CADLibWorkMgmt;
using CSProject3D;
using Valbevel.Common.Interfaces;
using Valbevel.Common5d.Costs;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The work-schedule jobs on the host stand-in's works: work 1 links elements 2 and 3, work 2
    /// element 4, work 3 elements 5 and 6. The settings file the transfer saves to is restored after
    /// each test.
    /// </summary>
    public class WorkScheduleTests : IDisposable
    {
        private readonly string _settingsFile = XmlSettings.GetSettingsFilePath();
        private readonly string _settings;

        public WorkScheduleTests()
        {
            // Null records that no file existed, so Dispose deletes whatever file the transfer
            // created.
            _settings = File.Exists(_settingsFile) ? File.ReadAllText(_settingsFile) : null;
        }

        public void Dispose()
        {
            if (_settings == null)
                File.Delete(_settingsFile);
            else
                File.WriteAllText(_settingsFile, _settings);
        }

        [Fact]
        public void Transfer_WritesEachWorkTheSumOfItsElementsNumbersAndTheirDistinctTexts()
        {
            using (var host = new HostModel())
            {
                // Elements 2 and 3 belong to work 1 and element 4 to work 2. Work 3's elements 5
                // and 6 get no costs, so work 3 must end up with no value.
                ImportCosts(host, 2, ("Fullcost", "Полная стоимость", "100,5"), ("Brigade", "Бригада", "Б1"));
                ImportCosts(host, 3, ("Fullcost", "Полная стоимость", "20"), ("Brigade", "Бригада", "Б1"), ("Team", "Звено", "З2"));
                ImportCosts(host, 4, ("Fullcost", "Полная стоимость", "7"), ("Brigade", "Бригада", "Б2"));
                // Costs are collected from the model after all three imports, so the dialog's list
                // offers every indicator imported above.
                var costs = WorkScheduleCostsProvider.CollectObjectCosts(host.Mediator);
                var mappings = new List<WorkScheduleCostMappingSetting>
                {
                    new WorkScheduleCostMappingSetting { Caption = "Стоимость", SysName = "5D_Smeta_Cost", Type = WorkScheduleColumnType.Number },
                    new WorkScheduleCostMappingSetting { Caption = "Бригады", SysName = "5D_Smeta_Crew", Type = WorkScheduleColumnType.Text },
                };

                // The user ticks the indicators of each column in the dialog.
                using (var dialog = new WorkScheduleTransferDialog(mappings, WorkScheduleCostIndicator.BuildAvailable(costs.Select(c => c.Norms))))
                {
                    dialog.Show();
                    // Controls are found by type, and Single throws unless exactly one grid and
                    // one indicator list exist.
                    var grid = Descendants(dialog).OfType<DataGridView>().Single();
                    var indicators = Descendants(dialog).OfType<CheckedListBox>().Single();
                    // Each tick goes to the column of the grid's current row, so this first tick
                    // lands on the Стоимость column.
                    indicators.SetItemChecked(indicators.Items.IndexOf("Полная стоимость"), true);
                    // Moving the current cell to the second row sends the following ticks to the
                    // Бригады column.
                    grid.CurrentCell = grid.Rows[1].Cells[0];
                    indicators.SetItemChecked(indicators.Items.IndexOf("Бригада"), true);
                    indicators.SetItemChecked(indicators.Items.IndexOf("Звено"), true);
                    // The mappings are read while the dialog still exists, with the ticked
                    // indicators as their cost names.
                    mappings = dialog.GetMappings();
                }

                CadLib5dPluginForm.TransferCosts(new WorkMgmtReflectionService(host.MainForm), host.Library, costs, mappings);

                // 100,5 is read with its decimal comma: 100.5 + 20.
                Assert.Equal(new Dictionary<int, object> { [1] = 120.5, [2] = 7d }, Values(host, "5D_Smeta_Cost"));
                // Work 1's texts are merged without repeats: Б1 comes from both elements but
                // appears once, followed by З2 and joined with "; ". Work 2 has only Б2.
                Assert.Equal(new Dictionary<int, object> { [1] = "Б1; З2", [2] = "Б2" }, Values(host, "5D_Smeta_Crew"));
            }
        }

        [Fact]
        public void Transfer_RenamesAKeptColumnRemovesADroppedOneClearsEmptiedCellsAndSavesTheMappings()
        {
            using (var host = new HostModel())
            {
                // Element 4, under work 2, gets only a cost, so work 2 later has a cost value and
                // no crew text.
                ImportCosts(host, 2, ("Fullcost", "Полная стоимость", "10"), ("Brigade", "Бригада", "Б1"));
                ImportCosts(host, 4, ("Fullcost", "Полная стоимость", "7"));
                var cost = new WorkScheduleCostMappingSetting { Caption = "Стоимость", SysName = "5D_Smeta_Cost", Type = WorkScheduleColumnType.Number, CostNames = { "Fullcost" } };
                var crew = new WorkScheduleCostMappingSetting { Caption = "Бригады", SysName = "5D_Smeta_Crew", Type = WorkScheduleColumnType.Text, CostNames = { "Бригада" } };
                // The first transfer creates both columns. Work 1 gets 10 and work 2 gets 7.
                Transfer(host, cost, crew);
                // Removing element 4's costs leaves work 2 with nothing for the cost column.
                new CostsImporter(host.Mediator).RemoveCosts(new[] { host.Object(4) }.ToList());

                cost.Caption = "Стоимость, руб.";
                // Only the renamed cost mapping is passed. The crew column must go, the cost
                // column must be renamed under the same SysName, and work 2's earlier 7 must be
                // cleared.
                Transfer(host, cost);

                // WORK_RESPONSIBLE is the host's own column and is left as it was.
                Assert.Equal(new[] { "WORK_RESPONSIBLE:Ответственный", "5D_Smeta_Cost:Стоимость, руб." },
                    Project(host).CustomAttributes.Select(a => a.SysName + ":" + a.Caption));
                Assert.Equal(new Dictionary<int, object> { [1] = 10d }, Values(host, "5D_Smeta_Cost"));
                // The transfer also saves the mappings it was given, which is why the class
                // restores the settings file.
                var saved = XmlSettings.LoadWorkScheduleCostMappings().Single();
                Assert.Equal("Стоимость, руб. 5D_Smeta_Cost Number Fullcost", $"{saved.Caption} {saved.SysName} {saved.Type} {string.Join("+", saved.CostNames)}");
            }
        }

        [Fact]
        public void EstimatedCostColumn_AddedTwiceIsOneColumn_RemovedIsGone()
        {
            using (var host = new HostModel())
            {
                // Adding the column twice returns true both times yet leaves a single Real column,
                // so finding an existing column also counts as success.
                Assert.True(WorkTableColumnManager.AddColumn(host.MainForm));
                Assert.True(WorkTableColumnManager.AddColumn(host.MainForm));
                Assert.Single(Project(host).CustomAttributes, a => a.SysName == "WORK_5D_ESTIMATED_COST" && a.DataType == AttrType.Real);

                // Removing the column leaves only the host's own attribute.
                Assert.True(WorkTableColumnManager.RemoveColumn(host.MainForm));
                Assert.Equal(new[] { "WORK_RESPONSIBLE" }, Project(host).CustomAttributes.Select(a => a.SysName));
            }
        }

        [Fact]
        public void HideSelectedColumn_HidesTheColumnOfTheClickedCell()
        {
            using (var host = new HostModel())
            {
                var gantt = WorkMgmtControl(host).ganttChart1;
                // Row 0, column 6 of the Gantt grid is the Ответственный column in the host model.
                gantt.CurrentCell = new Gantt.CellLocation { Column = 6, Row = 0 };

                // RemoveSelectedColumn returns the column's name and only hides it, as the
                // visibility check shows.
                Assert.Equal("Ответственный", WorkTableColumnManager.RemoveSelectedColumn(host.MainForm));
                Assert.Equal(new[] { "Ответственный" }, gantt.Columns.Where(c => !c.Visible).Select(c => c.Name));
            }
        }

        [Fact]
        public void Diagnostics_FileDescribesTheScheduleAndItsCustomAttributes()
        {
            using (var host = new HostModel())
            {
                // WriteToFile returns the path of the file it wrote. The host model has exactly
                // one custom attribute.
                var text = File.ReadAllText(WorkTableColumnDiagnostics.WriteToFile(host.MainForm));

                Assert.Contains("Custom attribute count found: 1", text);
                Assert.Contains("SysName = WORK_RESPONSIBLE", text);
            }
        }

        [Fact]
        public void Reflection_AFormIsNoOptionWrapper_AndOverloadedIndexersReadAsNothing()
        {
            using (var form = new Form())
            {
                // A plain Form is not option-like, so the same instance comes back.
                Assert.Same(form, ReflectionHelper.UnwrapOptionLike(form));
                // ControlCollection has more than one Item indexer, and GetMemberValue returns
                // null for it instead of picking one.
                Assert.Null(ReflectionHelper.GetMemberValue(form.Controls, "Item"));
            }
        }

        /// <summary>Writes the element's indicators as the costs import does (numbers and, for the rest, texts).</summary>
        private static void ImportCosts(HostModel host, int objectId, params (string Name, string DisplayName, string Value)[] costs)
        {
            // The Construction Id is the element's UID as text, which lets the importer match it
            // to the element.
            var construction = new Construction { Id = host.Object(objectId).UID.ToString() };
            // Only Fullcost is typed numeric; every other indicator is imported as text.
            construction.Costs.AddRange(costs.Select(c => new Cost
            {
                Name = c.Name,
                DisplayName = c.DisplayName,
                Value = c.Value,
                Type = c.Name == "Fullcost" ? CostType.Numeric : CostType.Text,
            }));
            var document = new CostsDocument();
            document.ConstructionsList.Add(construction);
            // AppliedCount of 1 shows that the single construction matched its element.
            Assert.Equal(1, new CostsImporter(host.Mediator).ImportCosts(document, CostsUpdateMode.Update, new Progress()).AppliedCount);
        }

        /// <summary>
        /// Costs are collected anew for each transfer, so removals made since the previous one are
        /// seen.
        /// </summary>
        private static void Transfer(HostModel host, params WorkScheduleCostMappingSetting[] mappings) =>
            CadLib5dPluginForm.TransferCosts(new WorkMgmtReflectionService(host.MainForm), host.Library,
                WorkScheduleCostsProvider.CollectObjectCosts(host.Mediator), mappings.ToList());

        /// <summary>
        /// The host work model holds exactly one project; Single throws otherwise.
        /// </summary>
        private static Project Project(HostModel host) => host.MainForm.WorkMgmtAdapter.WorkModel.Projects.Single();

        /// <summary>The column's values by work id, of the works that have one.</summary>
        private static Dictionary<int, object> Values(HostModel host, string sysName)
        {
            var attribute = Project(host).CustomAttributes.Single(a => a.SysName == sysName);
            // Only works that hold a value for the attribute are included, so a cleared cell is
            // absent from the dictionary rather than stored as null.
            return Project(host).Works.Where(w => w.CustomValues.ContainsKey(attribute.Id)).ToDictionary(w => w.Id, w => w.CustomValues[attribute.Id]);
        }

        private static CADLib.Controls.WorkMgmt.WorkMgmtControl WorkMgmtControl(HostModel host) =>
            Descendants(host.MainForm).OfType<WorkMgmtCtl3D>().Single().workMgmtControl1;

        /// <summary>
        /// Walks the tree depth-first, yielding each child before its own descendants.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }
}
