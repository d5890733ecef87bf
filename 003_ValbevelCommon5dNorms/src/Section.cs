using System;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// Раздел сметы; norms refer to it by Norm.SectionId / Norm.SectionNum.
    /// </summary>
    [Serializable]
    public class Section
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Number { get; set; }

        [XmlAttribute]
        public string Name { get; set; }
    }
}
