/*
 * Covers the cost-indicator import, display and removal on a HostModel. Import serializes a
 * CostsDocument to a temp file, loads it back through Xml5dInterop.LoadCosts and hands it to
 * CostsImporter.ImportCosts, so every test goes through the real file parser. Results are read
 * back through the mediator (GetObjectsWithCosts, GetCostsParamDefIds), through the work-schedule
 * provider and, for totals, through the private static RetrieveCostsInfo of CostsShowCommand by
 * reflection. Each test opens its own HostModel, so the indicators and definitions one test writes
 * never reach another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CADLib;
using CADLibKernel;
using CadLib5dPlugin.CadLibUtils;
using CadLib5dPlugin.Commands;
using CadLib5dPlugin.Costs;
using CadLib5dPlugin.WorkSchedule;
using Valbevel.Common.Interfaces;
using Valbevel.Common5d;
using Valbevel.Common5d.Costs;
using Valbevel.Common5d.Costs.ErrorHandling;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>
    /// The cost-indicator jobs of the toolbar on the host's model, below their dialogs: import
    /// (LoadCosts, then the importer in the progress), show (the totals of CostsShowCommand) and
    /// remove (as CostsRemoveCommand does after its confirmation).
    /// </summary>
    public class CostsTests
    {
        /// <summary>
        /// UIDs of model elements: the asserted ids show Wall1 is object 2 and Wall2 is object 3.
        /// </summary>
        private const string Wall1 = "cbcc45a9-27c8-4bb3-bc45-2a42d7ffcbb7", Wall2 = "5ae56bba-2106-479a-b639-88eb1dd12074";

        [Fact]
        public void Import_WritesIndicatorsOnMatchedElements_AndReportsTheUnmatched()
        {
            using (var host = new HostModel())
            {
                var progress = new Progress();
                // The upper-cased UID still matches object 2, so matching ignores case; the
                // all-zero UID matches no element and must surface in the error report.
                var result = Import(host, CostsUpdateMode.Update, progress,
                    Construction(Wall1.ToUpper(), Numeric("Fullcost", "Полная стоимость", "1500,5"), Text("Mark", "Марка", "М150")),
                    Construction("00000000-0000-0000-0000-000000000001", Numeric("Fullcost", "Полная стоимость", "7")));

                Assert.Equal(1, result.AppliedCount);
                Assert.Contains("00000000-0000-0000-0000-000000000001", result.ErrorReport());
                // One progress step per construction, matched or not: two constructions give 2.
                Assert.Equal(2, progress.Steps);
                Assert.True(progress.Finished);
                // Parameter definitions are named COSTS_5D_ plus the cost's Name, one per distinct
                // name, in import order.
                Assert.Equal(new[] { 2 }, host.Mediator.GetObjectsWithCosts().Select(o => o.idObject));
                Assert.Equal(new[] { "COSTS_5D_Fullcost", "COSTS_5D_Mark" },
                    host.Mediator.GetCostsParamDefIds().Select(id => host.Library.GetParamDef(id).mstrName));
                // As the transfer into the work schedule reads them back: caption as name, number or text.
                var parameters = WorkScheduleCostsProvider.CollectObjectCosts(host.Mediator).Single(c => c.ObjectUid == Wall1).Norms.UserParameters;
                // The value keeps the file's text, decimal comma included; the type comes from the
                // cost's CostType.
                Assert.Equal(new[] { "Полная стоимость:1500,5:Number", "Марка:М150:Text" }, parameters.Select(p => $"{p.Name}:{p.Value}:{p.Type}"));
            }
        }

        [Fact]
        public void Import_OfABrokenFileOrOfNoMatch_AppliesNothing()
        {
            using (var host = new HostModel())
            {
                // A truncated document must make LoadCosts return null instead of throwing.
                var file = Path.GetTempFileName();
                File.WriteAllText(file, "<Costs><Constructions>");
                Assert.Null(Xml5dInterop.LoadCosts(file));
                File.Delete(file);

                // "много" cannot be read as a number and a fresh GUID matches nothing, so each
                // construction yields one error and nothing is written.
                var result = Import(host, CostsUpdateMode.Update, new Progress(),
                    Construction(Wall1, Numeric("Fullcost", "Полная стоимость", "много")),
                    Construction(Guid.NewGuid().ToString(), Numeric("Fullcost", "Полная стоимость", "7")));

                Assert.True(result.NoCostsApplied);
                Assert.Equal(2, result.Errors.Count);
                Assert.Empty(host.Mediator.GetObjectsWithCosts());
            }
        }

        [Theory]
        [InlineData(CostsUpdateMode.Update, "Полная стоимость=200;Марка=М150")]
        [InlineData(CostsUpdateMode.Replace, "Полная стоимость=200")]
        public void SecondImport_KeepsOrReplacesAsItsModeSays(CostsUpdateMode mode, string expected)
        {
            using (var host = new HostModel())
            {
                // The first import leaves Fullcost=100 and Mark=М150 on object 2; the second sends
                // only Fullcost=200.
                Import(host, CostsUpdateMode.Update, new Progress(),
                    Construction(Wall1, Numeric("Fullcost", "Полная стоимость", "100"), Text("Mark", "Марка", "М150")));

                Import(host, mode, new Progress(), Construction(Wall1, Numeric("Fullcost", "Полная стоимость", "200")));

                // GetCostsEx is keyed by object id, so [2] picks the wall's costs.
                var costs = new CostsImporter(host.Mediator).GetCostsEx(new List<CLibObjectInfo> { host.Object(2) })[2];
                Assert.Equal(expected, string.Join(";", costs.Select(c => $"{c.DisplayName}={c.Value}")));
            }
        }

        [Fact]
        public void Show_TotalsOfTheSelectedElements_OrOfAllWithChildren_SumNumbersAndJoinTexts()
        {
            using (var host = new HostModel())
            {
                // A child of object 2. Its UID is imported below, so it holds indicators without
                // being selected.
                var child = host.AddChild(2, "Закладная");
                // Numbers come in both separators: "1234567.25" with a point, "0,25" with a comma.
                // Both are read as decimals.
                Import(host, CostsUpdateMode.Update, new Progress(),
                    Construction(Wall1, Numeric("Fullcost", "Полная стоимость", "1234567.25"), Text("Mark", "Марка", "М150")),
                    Construction(Wall2, Numeric("Fullcost", "Полная стоимость", "0,25"), Text("Mark", "Марка", "М200")),
                    Construction("4461e793-ef85-4bc1-a44b-d39f1d3c9f59", Numeric("Fullcost", "Полная стоимость", "1000")),
                    Construction(child.UID.ToString(), Numeric("Fullcost", "Полная стоимость", "50")));
                // Objects 2 and 3 are Wall1 and Wall2. The third construction's element and the
                // child stay unselected.
                host.MainForm.SetSelectedObjectIds(new[] { 2, 3 });

                var lib = host.Mediator;
                var importer = new CostsImporter(lib);
                // Flattens every object's costs and invokes the private RetrieveCostsInfo. It
                // groups by DisplayName into a counter holding the formatted total and how many
                // costs fed it.
                string Totals(Dictionary<int, List<Cost>> costs) => string.Join(";",
                    ((Dictionary<string, CostInfoCounter<string>>)typeof(CostsShowCommand)
                        .GetMethod("RetrieveCostsInfo", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { costs.SelectMany(kv => kv.Value) }))
                    .Select(kv => $"{kv.Key}={kv.Value.Value} ({kv.Value.Count})"));

                // Selected: 1234567.25 + 0.25 = 1234567.50, shown with a space group separator and
                // a decimal comma; the texts are joined by a space, two each.
                Assert.Equal("Полная стоимость=1 234 567,50 (2);Марка=М150 М200 (2)",
                    Totals(importer.GetCostsEx(new SelectionUtils(lib, host.MainForm).GetSelectedObjects())));
                // Nothing selected: every element with indicators, the child among them.
                Assert.Equal("Полная стоимость=1 235 617,50 (4);Марка=М150 М200 (2)", Totals(importer.GetCostsEx(lib.GetObjectsWithCosts())));
            }
        }

        [Fact]
        public void Remove_FromTheSelection_LeavesTheOthers_AndWithoutSelection_DropsTheDefinitions()
        {
            using (var host = new HostModel())
            {
                Import(host, CostsUpdateMode.Update, new Progress(),
                    Construction(Wall1, Numeric("Fullcost", "Полная стоимость", "1")),
                    Construction(Wall2, Numeric("Fullcost", "Полная стоимость", "2"), Text("Mark", "Марка", "М200")));
                // Selects only Wall2, object 3.
                host.MainForm.SetSelectedObjectIds(new[] { 3 });

                Remove(host);
                Assert.Equal(new[] { 2 }, host.Mediator.GetObjectsWithCosts().Select(o => o.idObject));
                // Removing from a selection leaves both definitions, Fullcost and Mark, in place.
                Assert.Equal(2, host.Mediator.GetCostsParamDefIds().Count());

                host.MainForm.SetSelectedObjectIds(new int[0]);
                Remove(host);
                // A fresh CADLibrary on the model file shows the definitions are gone from the
                // stored file, not only from the open mediator.
                var reopened = new CADLibrary(host.ModelFile);
                Assert.DoesNotContain(reopened.GetParamDefs(), p => p.mstrName.StartsWith("COSTS_5D"));
                Assert.Empty(host.Mediator.GetObjectsWithCosts());
            }
        }

        /// <summary>The import as CostsImportCommand runs it, from a costs file.</summary>
        private static CostErrorDetails Import(HostModel host, CostsUpdateMode mode, IProgressIndicator progress, params Construction[] constructions)
        {
            // The temp file is deleted in finally, even when serialization or import throws.
            var file = Path.GetTempFileName();
            try
            {
                using (var stream = File.Create(file))
                    new System.Xml.Serialization.XmlSerializer(typeof(CostsDocument)).Serialize(stream, new CostsDocument { ConstructionsList = constructions.ToList() });
                return new CostsImporter(host.Mediator).ImportCosts(Xml5dInterop.LoadCosts(file), mode, progress);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>What CostsRemoveCommand does once the user confirms.</summary>
        private static void Remove(HostModel host)
        {
            var lib = host.Mediator;
            var selected = new SelectionUtils(lib, host.MainForm).GetSelectedObjects();
            var importer = new CostsImporter(lib);
            // With a selection, only those objects lose their costs and the definitions stay. With
            // none, every object with costs is cleared, then the definitions are dropped.
            if (selected.Any())
            {
                importer.RemoveCosts(selected);
            }
            else
            {
                importer.RemoveCosts(lib.GetObjectsWithCosts());
                lib.RemoveCostsParamDefs();
            }
        }

        /// <summary>
        /// Helpers that build the serialized constructions; Numeric and Text differ only in
        /// CostType.
        /// </summary>
        private static Construction Construction(string uid, params Cost[] costs) => new Construction { Id = uid, Costs = costs.ToList() };

        private static Cost Numeric(string name, string displayName, string value) =>
            new Cost { Name = name, DisplayName = displayName, Type = CostType.Numeric, Value = value };

        private static Cost Text(string name, string displayName, string value) =>
            new Cost { Name = name, DisplayName = displayName, Type = CostType.Text, Value = value };
    }
}
