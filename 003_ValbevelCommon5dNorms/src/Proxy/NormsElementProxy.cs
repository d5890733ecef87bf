using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms.Proxy
{
    /// <summary>
    /// What a 5D object of the project stores about its model element (as XML in its NORMS_5D
    /// parameters): the norms, user parameters, colours and layers, and its child elements
    /// (reinforcement).
    /// </summary>
    [Serializable]
    [XmlRoot("NormsElement")]
    public class NormsElementProxy
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string EstimateNo { get; set; }

        [XmlAttribute]
        public string ElementName { get; set; }

        [XmlArray("Norms")]
        [XmlArrayItem("Norm")]
        public List<Norm> Norms { get; set; } = new List<Norm>();

        [XmlArray("UserParameters")]
        [XmlArrayItem("Parameter")]
        public List<Parameter> UserParameters { get; set; } = new List<Parameter>();

        [XmlArray("Colors")]
        [XmlArrayItem("Color")]
        public List<string> Colors { get; set; }

        [XmlArray("Layers")]
        [XmlArrayItem("Layer")]
        public List<Layer> Layers { get; set; }

        [XmlArray("Children")]
        [XmlArrayItem("Element")]
        public List<NormsElementProxy> Children { get; set; }

        public NormsElementProxy()
        {
        }

        /// <summary>
        /// Takes the element's id, estimate number, name (TypeName), norms, colours and layers, and
        /// of its parameters only the user ones (User="1"); each child element becomes a child
        /// proxy. Children may be null.
        /// </summary>
        public NormsElementProxy(Element element, IEnumerable<Element> children)
        {
            Id = element.Id;
            EstimateNo = element.EstimateNo;
            ElementName = element.TypeName;
            Norms = element.Norms ?? new List<Norm>();
            UserParameters = element.Parameters?.Where(p => p.User == "1").ToList() ?? new List<Parameter>();
            Colors = element.Colors;
            Layers = element.Layers;
            Children = children?.Select(c => new NormsElementProxy(c, null)).ToList();
        }
    }
}
