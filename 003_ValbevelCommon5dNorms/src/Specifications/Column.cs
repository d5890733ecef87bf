using System;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms.Specifications
{
    /// <summary>
    /// A column of the specification; a null value is left out of the XML.
    /// </summary>
    [Serializable]
    public class Column
    {
        [XmlAttribute]
        public string Number { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string Unit { get; set; }

        [XmlAttribute]
        public string Width { get; set; }

        /// <summary>
        /// Номер группировки, 1, 2, ...
        /// </summary>
        [XmlAttribute]
        public string Group { get; set; }

        /// <summary>
        /// "1" for a hidden column
        /// </summary>
        [XmlAttribute]
        public string Hidden { get; set; }

        /// <summary>
        /// "1" for a group header column
        /// </summary>
        [XmlAttribute]
        public string Header { get; set; }

        /// <summary>
        /// "1" for a column that is summed
        /// </summary>
        [XmlAttribute]
        public string Sum { get; set; }
    }
}
