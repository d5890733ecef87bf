/*
 * One report table of a 5D document as XmlSerializer maps it: Name as an attribute, and columns
 * and rows as lists wrapped in Columns and Rows elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms.Specifications
{
    /// <summary>
    /// Спецификация (таблица отчёта) в документе 5D
    /// </summary>
    [Serializable]
    public class Specification
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlArray("Columns")]
        [XmlArrayItem("Column")]
        public List<Column> Columns { get; set; }

        [XmlArray("Rows")]
        [XmlArrayItem("Row")]
        public List<Row> Rows { get; set; }
    }
}
