/*
 * Holds one norm record for XML serialization, with its Resource and Correction lists as nested
 * elements and every scalar value as a string attribute. CreateIgnored builds a placeholder norm
 * that IsIgnored recognizes by its empty Code and its Name set to Constants.IgnoredElementString.
 * GetCorrectionString multiplies all corrections together for each cost category and renders the
 * six products as one semicolon-separated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Valbevel.Common.Utils;

namespace Valbevel.Common5d.Norms
{
    [Serializable]
    public class Norm
    {
        // Ресурсы
        [XmlArray("Resources")]
        [XmlArrayItem("Resource")]
        public List<Resource> Resources { get; set; }

        // Корректировки
        [XmlArray("Corrections")]
        [XmlArrayItem("Correction")]
        public List<Correction> Corrections { get; set; }

        [XmlAttribute]
        public string Code { get; set; }

        [XmlAttribute]
        public string LayerId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Number { get; set; }

        [XmlAttribute]
        public string NormType { get; set; }

        [XmlAttribute]
        public string Unit { get; set; }

        [XmlAttribute]
        public string Formula { get; set; }

        [XmlAttribute]
        public string FormulaNrm { get; set; }

        [XmlAttribute]
        public string FormulaVol { get; set; }

        [XmlAttribute]
        public string Volume { get; set; }

        /// <summary>
        /// Номер раздела из RegionalBase
        /// </summary>
        [XmlAttribute]
        public string SectionId { get; set; }

        /// <summary>
        /// Номер раздела из FER_Ext
        /// </summary>
        [XmlAttribute]
        public string SectionNum { get; set; }

        [XmlAttribute]
        public string Price { get; set; }

        [XmlAttribute]
        public string Equipment { get; set; }

        [XmlAttribute]
        public string BillMode { get; set; }

        [XmlAttribute]
        public string BillName { get; set; }

        [XmlAttribute]
        public string BillComm { get; set; }

        [XmlAttribute]
        public string NormLink { get; set; }

        [XmlAttribute]
        public string NormFadd { get; set; }

        [XmlAttribute]
        public string CostDirect { get; set; }

        [XmlAttribute]
        public string CostSalary { get; set; }

        [XmlAttribute]
        public string CostMaterial { get; set; }

        [XmlAttribute]
        public string CostMachine { get; set; }

        [XmlAttribute]
        public string CostMachinist { get; set; }

        /// <summary>
        /// Были ли корректировки
        /// </summary>
        public bool HasCorrection => Corrections != null && Corrections.Count > 0;

        /// <summary>
        /// False both when Resources is null and when it is an empty list.
        /// </summary>
        public bool HasResources => Resources != null && Resources.Count > 0;

        /// <summary>
        /// Code may be null or empty, but Name must exactly equal the constant; a norm from
        /// CreateIgnored always satisfies both.
        /// </summary>
        public bool IsIgnored => string.IsNullOrEmpty(Code) && string.Equals(Name, Constants.IgnoredElementString);

        public static Norm CreateIgnored()
        {
            // Only these properties are set; Number is "1" and the rest are empty strings, while
            // every other attribute, such as FormulaVol or Price, stays null.
            return new Norm
            {
                Number = "1",
                Name = Constants.IgnoredElementString,
                Code = string.Empty,
                NormType = string.Empty,
                Unit = string.Empty,
                Formula = string.Empty,
                FormulaNrm = string.Empty,
                Volume = string.Empty,
                Equipment = string.Empty
            };
        }

        public string GetCorrectionString()
        {
            // This guard also matters for the lines below, because Aggregate without a seed throws
            // on an empty sequence.
            if (!HasCorrection)
                return string.Empty;

            // Each category is the product of that field over all corrections, e.g. Salary values
            // "1.15" and "1.2" give 1.38, and a single correction yields its own value.
            var salary = Corrections.Select(c => CorrectionToDouble(c.Salary))
                .Aggregate((a, b) => a * b);
            var machine = Corrections.Select(c => CorrectionToDouble(c.Machine))
                .Aggregate((a, b) => a * b);
            var machinist = Corrections.Select(c => CorrectionToDouble(c.Machinist))
                .Aggregate((a, b) => a * b);
            var material = Corrections.Select(c => CorrectionToDouble(c.Material))
                .Aggregate((a, b) => a * b);
            var labor = Corrections.Select(c => CorrectionToDouble(c.Labor))
                .Aggregate((a, b) => a * b);
            var laborMachinist = Corrections.Select(c => CorrectionToDouble(c.LaborMachinist))
                .Aggregate((a, b) => a * b);

            // Rounds to six decimals and drops trailing zeros, so 1.38 prints "1.38" and 1.0
            // prints "1"; the decimal separator follows the current culture.
            string Format(double val) => Math.Round(val, 6).ToString("0.######");
            return $"ЗП={Format(salary)}; ЭМ={Format(machine)}; ЗПМ={Format(machinist)}; МР={Format(material)}; " +
                   $"ТЗ={Format(labor)}; ТЗМ={Format(laborMachinist)}";

            double CorrectionToDouble(string s)
            {
                return s.ToDouble(out var d) ? d : 1;
            }
        }
    }
}
