using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// A layer of the element; its norms carry the same Norm.LayerId.
    /// </summary>
    [Serializable]
    public class Layer
    {
        [XmlAttribute]
        public string LayerId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter")]
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
    }
}
