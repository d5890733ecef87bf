using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CADLib;
using CadLib5dPlugin.CadLibExtensions;
using CADLibKernel;
using mstManagedAPI;
using Valbevel.Common.Interfaces;
using Valbevel.Common.Utils;
using Valbevel.Common5d.Costs;
using Valbevel.Common5d.Costs.ErrorHandling;

namespace CadLib5dPlugin.Costs
{
    /// <summary>
    /// The cost indicators of the model's elements: each is a text parameter COSTS_5D_&lt;name&gt;
    /// of the parameter category "Сметные показатели" with the indicator's display name as caption;
    /// a text indicator's value carries the comment "Text", a numeric one none.
    /// </summary>
    internal class CostsImporter
    {
        private const string TextCostComment = "Text";

        private readonly CadLib5dMediator _cadLibMediator;
        private readonly CADLibrary _library;

        public CostsImporter(CadLib5dMediator cadLibMediator)
        {
            _cadLibMediator = cadLibMediator;
            _library = cadLibMediator.Library;
        }

        /// <summary>
        /// Writes each construction's indicators on the element whose UID is the construction's id,
        /// one progress step a construction. Null when the user cancels.
        /// </summary>
        public CostErrorDetails ImportCosts(CostsDocument constructions, CostsUpdateMode mode, IProgressIndicator progress)
        {
            var details = new CostErrorDetails();
            try
            {
                var objectsByUid = _cadLibMediator.GetAllPhysicalObjects(withChildren: true)
                    .ToDictionary(o => o.UID.ToString(), StringComparer.OrdinalIgnoreCase);
                foreach (var construction in constructions.ConstructionsList)
                {
                    progress.UpdateProgress();
                    if (!objectsByUid.TryGetValue(construction.Id ?? string.Empty, out var obj))
                    {
                        details.Errors.Add($"Не найден элемент с UID {construction.Id}");
                        continue;
                    }

                    // Replace drops all the element's indicators first; Update overwrites only those
                    // the file names.
                    if (mode == CostsUpdateMode.Replace)
                        RemoveCosts(new List<CLibObjectInfo> { obj });

                    var applied = false;
                    foreach (var cost in construction.Costs)
                    {
                        if (string.IsNullOrWhiteSpace(cost.Name) || cost.Type == CostType.Numeric && !(cost.Value ?? string.Empty).ToDouble(out _))
                        {
                            details.Errors.Add($"Элемент {construction.Id}: пропущен показатель \"{cost.DisplayName ?? cost.Name}\" со значением \"{cost.Value}\"");
                            continue;
                        }

                        var paramName = $"{Constants.Costs5dParamBaseName}_{cost.Name}";
                        _library.EnsureParameterExists(Constants.CostsName, paramName, cost.DisplayName ?? cost.Name, false);
                        _library.SetParameter(obj, paramName, cost.Value ?? string.Empty, cost.Type == CostType.Text ? TextCostComment : null);
                        applied = true;
                    }

                    if (applied)
                        details.AppliedCount++;
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            finally
            {
                progress.Finish();
            }

            return details;
        }

        /// <summary>
        /// Removes every indicator from the objects.
        /// </summary>
        public void RemoveCosts(List<CLibObjectInfo> objects)
        {
            var paramDefs = _cadLibMediator.GetCostsParamDefIds().Select(id => new idParamDef(id)).ToList();
            if (paramDefs.Any() && objects.Any())
                _library.DeleteObjectParameters(objects.Select(o => new idObject(o.idObject)).ToList(), paramDefs);
        }

        /// <summary>
        /// The indicators of each object that has any, by object id.
        /// </summary>
        public Dictionary<int, List<Cost>> GetCostsEx(List<CLibObjectInfo> objects)
        {
            var paramDefIds = _cadLibMediator.GetCostsParamDefIds().ToList();
            if (!paramDefIds.Any() || !objects.Any())
                return new Dictionary<int, List<Cost>>();

            var prefix = Constants.Costs5dParamBaseName + "_";
            return _library.GetObjectsParameters(objects.Select(o => o.idObject), paramDefIds)
                .ToDictionary(kv => kv.Key, kv => kv.Value.Select(p =>
                {
                    var name = p.ParamDef.Name.StartsWith(prefix) ? p.ParamDef.Name.Substring(prefix.Length) : p.ParamDef.Name;
                    return new Cost
                    {
                        Name = name,
                        DisplayName = string.IsNullOrEmpty(p.ParamDef.Caption) ? name : p.ParamDef.Caption,
                        Type = string.Equals(p.Comment, TextCostComment, StringComparison.InvariantCultureIgnoreCase) ? CostType.Text : CostType.Numeric,
                        Value = Convert.ToString(p.Value, CultureInfo.InvariantCulture)
                    };
                }).ToList());
        }
    }
}
