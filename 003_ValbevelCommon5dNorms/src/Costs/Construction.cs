using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Costs
{
    /// <summary>
    /// The indicators of one model element.
    /// </summary>
    [Serializable]
    public class Construction
    {
        /// <summary>
        /// UID of the model element (as Element.Id of the 5D document)
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }

        [XmlArray("Costs")]
        [XmlArrayItem("Cost")]
        public List<Cost> Costs { get; set; } = new List<Cost>();
    }
}
