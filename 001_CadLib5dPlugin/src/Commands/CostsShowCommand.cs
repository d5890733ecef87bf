/*
 * Shows a summary of cost indicators for the selected objects, or for all objects with costs when
 * nothing is selected. Execute fetches the costs through CostsImporter.GetCostsEx and flattens the
 * per-entry lists. RetrieveCostsInfo then groups the costs by display name: numeric values are
 * summed, text values are collected as distinct strings, and each group counts its contributing
 * costs. The summary opens in ShowCostsView; an empty summary gives a warning and Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using CadLib5dPlugin.Costs;
using CadLib5dPlugin.CadLibUtils;
using Valbevel.Common5d;
using Valbevel.Common5d.Costs;
using Valbevel.Common5d.UI.Costs;
using Valbevel.CommonUI.Utils;
using Serilog;
using MessageBoxOptions = System.Windows.Forms.MessageBoxOptions;
using MessageBox = System.Windows.Forms.MessageBox;
using Valbevel.Common.Interfaces;

namespace CadLib5dPlugin.Commands
{
    internal class CostsShowCommand : ICommand5d
    {
        private readonly CadLib5dPluginForm _pluginForm;

        public string DisplayName => "Показать сметные показатели";

        public CostsShowCommand(CadLib5dPluginForm pluginForm)
        {
            _pluginForm = pluginForm;
        }

        public Command5dResult Execute()
        {
            try
            {
                var mediator = new CadLib5dMediator(_pluginForm.Library, _pluginForm.MainForm.UnmanagedDB);
                var objectsWithCosts = mediator.GetObjectsWithCosts();
                // Without any costed object there is nothing to show, so the selection is never
                // read.
                if (!objectsWithCosts.Any())
                {
                    MessageBox.Show("В проекте не найдены элементы со сметными показателями!",
                        Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return Command5dResult.Cancelled;
                }

                var selectionUtils = new SelectionUtils(mediator, _pluginForm.MainForm);
                var selectedObjects = selectionUtils.GetSelectedObjects();

                var importer = new CostsImporter(mediator);
                // A selection that has no costs yields an empty summary and reaches the warning
                // below instead of falling back to all objects.
                var costs = selectedObjects.Any()
                    ? importer.GetCostsEx(selectedObjects)
                    : importer.GetCostsEx(objectsWithCosts);

                // Flattens each entry's list of costs into one sequence before grouping.
                var costsInfo = RetrieveCostsInfo(costs.SelectMany(kv => kv.Value));
                if (costsInfo.Any())
                {
                    var showCostsView = new ShowCostsView(costsInfo);
                    showCostsView.SetParentProcessMainWindowAsOwner();
                    showCostsView.ShowDialog();
                    return Command5dResult.Succeeded;
                }

                MessageBox.Show("Выбранные элементы не содержат сметных показателей",
                    Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Command5dResult.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"{DisplayName} failed");
                return Command5dResult.Failed;
            }
        }

        /// <summary>
        /// Merges the numeric and text maps into one map of display strings. If a display name
        /// occurs in both maps, Add throws, and Execute logs that and returns Failed.
        /// </summary>
        private static Dictionary<string, CostInfoCounter<string>> RetrieveCostsInfo(IEnumerable<Cost> costs)
        {
            var numericCosts = costs.Where(c => c.Type == CostType.Numeric);
            var textCosts = costs.Where(c => c.Type == CostType.Text);

            var numericCostsMap = RetrieveNumericCosts(numericCosts);
            var textCostsMap = RetrieveTextCosts(textCosts);

            // Spaces group the digits and a comma marks the decimals, so 1234567.891 becomes "1
            // 234 567,89".
            var nfi = new NumberFormatInfo {NumberGroupSeparator = " ", NumberDecimalSeparator = ","};
            // The "#,0.00" format always gives two decimals, so 5 is shown as "5,00".
            var resultMap = numericCostsMap.ToDictionary(kv => kv.Key,
                kv => new CostInfoCounter<string>(kv.Value.Value.ToString("#,0.00", nfi), kv.Value.Count));
            foreach (var kv in textCostsMap)
            {
                // Distinct text values are joined with spaces in the set's enumeration order,
                // which HashSet does not define.
                resultMap.Add(kv.Key, new CostInfoCounter<string>(string.Join(" ", kv.Value.Value), kv.Value.Count));
            }

            return resultMap;
        }

        /// <summary>
        /// Groups text costs by DisplayName. Repeated strings are stored once but still counted:
        /// "A", "A" and "B" under one name give the set {A, B} with a count of 3. The progress
        /// argument is optional and is not passed by any caller here.
        /// </summary>
        private static Dictionary<string, CostInfoCounter<HashSet<string>>> RetrieveTextCosts(IEnumerable<Cost> textCosts, IProgressIndicator progress = null)
        {
            var result = new Dictionary<string, CostInfoCounter<HashSet<string>>>();
            foreach (var cost in textCosts)
            {
                if (result.ContainsKey(cost.DisplayName))
                {
                    result[cost.DisplayName].Value.Add(cost.Value);
                    result[cost.DisplayName].Count++;
                }
                else
                {
                    result[cost.DisplayName] = new CostInfoCounter<HashSet<string>>(new HashSet<string> { cost.Value }, 1);
                }

                progress?.UpdateProgress();
            }

            return result;
        }

        /// <summary>
        /// Sums GetDoubleValue for each DisplayName. For example, 2.5 and 4 under the same name
        /// give 6.5 with a count of 2.
        /// </summary>
        private static Dictionary<string, CostInfoCounter<double>> RetrieveNumericCosts(IEnumerable<Cost> numericCosts, IProgressIndicator progress = null)
        {
            var result = new Dictionary<string, CostInfoCounter<double>>();
            foreach (var cost in numericCosts)
            {
                var value = cost.GetDoubleValue();
                if (result.ContainsKey(cost.DisplayName))
                {
                    // This works in place only if CostInfoCounter is a reference type; the indexer
                    // result is modified directly.
                    result[cost.DisplayName].Value += value;
                    result[cost.DisplayName].Count++;
                }
                else
                {
                    result[cost.DisplayName] = new CostInfoCounter<double>(value, 1);
                }

                progress?.UpdateProgress();
            }

            return result;
        }
    }
}
