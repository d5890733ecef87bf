using System;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// Корректировка нормы: коэффициенты к её частям
    /// </summary>
    [Serializable]
    public class Correction
    {
        /// <summary>ЗП</summary>
        [XmlAttribute]
        public string Salary { get; set; }

        /// <summary>ЭМ</summary>
        [XmlAttribute]
        public string Machine { get; set; }

        /// <summary>ЗПМ</summary>
        [XmlAttribute]
        public string Machinist { get; set; }

        /// <summary>МР</summary>
        [XmlAttribute]
        public string Material { get; set; }

        /// <summary>ТЗ</summary>
        [XmlAttribute]
        public string Labor { get; set; }

        /// <summary>ТЗМ</summary>
        [XmlAttribute]
        public string LaborMachinist { get; set; }
    }
}
