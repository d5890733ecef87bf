using System;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    [Serializable]
    public class Parameter
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        /// <summary>
        /// Text, YesNo, Number, Length, Area, Volume, Mass (Guid only in specification columns)
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string Unit { get; set; }

        /// <summary>
        /// "1" for a user parameter (set in the estimate, not read from the model)
        /// </summary>
        [XmlAttribute]
        public string User { get; set; }
    }
}
