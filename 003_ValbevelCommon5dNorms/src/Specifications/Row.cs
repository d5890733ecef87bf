using System;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms.Specifications
{
    /// <summary>
    /// A row of the specification: the cell values in column order, joined by '¦'.
    /// </summary>
    [Serializable]
    public class Row
    {
        [XmlAttribute]
        public string Number { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }
}
