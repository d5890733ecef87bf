using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Costs
{
    /// <summary>
    /// The cost indicators file from the estimating application (Xml5dInterop.LoadCosts).
    /// </summary>
    [Serializable]
    [XmlRoot("Costs")]
    public class CostsDocument
    {
        [XmlArray("Constructions")]
        [XmlArrayItem("Construction")]
        public List<Construction> ConstructionsList { get; set; } = new List<Construction>();
    }
}
