using System;
using System.Collections.Generic;
using System.Linq;
using CADLib;
using CadLib5dPlugin.CadLibExtensions;
using CADLibKernel;
using mstManagedAPI;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Norms.Proxy;

namespace CadLib5dPlugin.Extensions
{
    /// <summary>
    /// The 5D object of a model element: a structure-data object of the group "5D Смета" that holds
    /// the element's norms as NormsElementProxy XML, split into NORMS_5D, NORMS_5D_1, ... with the
    /// count in NORMS_5D_CNT (as Object5dEx.GetNorms reads them), and NORMS_5D_IGNORE = 1 when the
    /// element is left out of the estimate.
    /// </summary>
    internal static class Element5dExtensions
    {
        private const string StructureDataCategoryCaption = "Структурные данные";

        /// <summary>
        /// Creates the element's 5D object with its norms; the caller links it to the element.
        /// </summary>
        public static CLibObjectInfo CreateObject5d(this Element element, CADLibrary library)
        {
            if (!library.GetCategoriesList().TryGetValue(StructureDataCategoryCaption, out var category))
                throw new InvalidOperationException($"В библиотеке нет категории \"{StructureDataCategoryCaption}\"");

            var obj5d = new CLibObjectInfo($"{Constants.ProductName} {element.Id}") { idObjectCategory = category.idCategory };
            library.CreateObjectByTemplate(obj5d, false);
            library.SetParameter(obj5d, library.GetParamDef(library.StructureDataGroupParamId).mstrName, Constants.ProductName);
            obj5d.Set5dInfo(element, library);
            return obj5d;
        }

        /// <summary>
        /// Writes the element's norms onto its 5D object, replacing what the object held.
        /// </summary>
        public static void Set5dInfo(this CLibObjectInfo obj5d, Element element, CADLibrary library)
        {
            var xml = XmlUtils.SerializeToXml(new NormsElementProxy(element, null))
                      ?? throw new InvalidOperationException($"Не удалось сохранить нормы элемента {element.Id}");
            var count = (xml.Length + Constants.MaxCharCount - 1) / Constants.MaxCharCount;
            for (var i = 0; i < count; i++)
            {
                var paramName = i == 0 ? Constants.Norms5dParamBaseName : $"{Constants.Norms5dParamBaseName}_{i}";
                library.EnsureParameterExists(Constants.NormsName, paramName, i == 0 ? "5D Нормы" : $"5D Нормы {i}", false);
                library.SetParameter(obj5d, paramName,
                    xml.Substring(i * Constants.MaxCharCount, Math.Min(Constants.MaxCharCount, xml.Length - i * Constants.MaxCharCount)));
            }

            // Parts left from a longer earlier XML are dropped.
            var prefix = Constants.Norms5dParamBaseName + "_";
            var surplusParts = library.GetObjectsParameters(new[] { obj5d.idObject })
                .SelectMany(kv => kv.Value)
                .Where(p => p.ParamDef.Name.StartsWith(prefix) && int.TryParse(p.ParamDef.Name.Substring(prefix.Length), out var n) && n >= count)
                .Select(p => new idParamDef(p.ParamDef.Id))
                .ToList();
            if (surplusParts.Any())
                library.DeleteObjectParameters(new List<idObject> { new idObject(obj5d.idObject) }, surplusParts);

            library.EnsureNorms5dCntParamExists();
            library.SetParameter(obj5d, Constants.Norms5dCntParamName, count.ToString());
            library.EnsureNorms5dIgnoreParamExists();
            library.SetParameter(obj5d, Constants.Norms5dIgnoreParamName, element.Norms?.Any(n => n.IsIgnored) == true ? "1" : null);
        }
    }
}
