using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// A model element in the 5D document: its model parameters, and the norms, user parameters,
    /// colours and layers assigned to it in the estimate.
    /// </summary>
    [Serializable]
    public class Element
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string ParentId { get; set; }

        [XmlAttribute]
        public string ParentType { get; set; }

        [XmlAttribute]
        public string CategoryId { get; set; }

        [XmlAttribute]
        public string CategoryName { get; set; }

        [XmlAttribute]
        public string TypeName { get; set; }

        [XmlAttribute]
        public string FamilyName { get; set; }

        /// <summary>
        /// Номер сметы
        /// </summary>
        [XmlAttribute]
        public string EstimateNo { get; set; }

        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter")]
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        [XmlArray("Norms")]
        [XmlArrayItem("Norm")]
        public List<Norm> Norms { get; set; }

        [XmlArray("Colors")]
        [XmlArrayItem("Color")]
        public List<string> Colors { get; set; }

        [XmlArray("Layers")]
        [XmlArrayItem("Layer")]
        public List<Layer> Layers { get; set; }

        public bool HasNorms => Norms != null && Norms.Count > 0;

        /// <summary>
        /// User parameters are those marked User="1"; model parameters do not count.
        /// </summary>
        public bool HasUserParams => Parameters != null && Parameters.Any(p => p.User == "1");

        public bool HasColors => Colors != null && Colors.Count > 0;

        public void SetEstimateNo(string estimateNo)
        {
            EstimateNo = estimateNo;
        }
    }
}
