using System;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// Ресурс нормы
    /// </summary>
    [Serializable]
    public class Resource
    {
        [XmlAttribute]
        public string Code { get; set; }

        [XmlAttribute]
        public string Basecode { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Unit { get; set; }

        /// <summary>
        /// Расход по норме
        /// </summary>
        [XmlAttribute]
        public string Norm { get; set; }

        /// <summary>
        /// Расход, вычисленный по формуле
        /// </summary>
        [XmlAttribute]
        public string Fnorm { get; set; }

        /// <summary>
        /// The consumption is shown from Fnorm rather than Norm.
        /// </summary>
        [XmlAttribute]
        public bool MustHaveCalculatedValue { get; set; }
    }
}
