/*
 * Maps the data_exported XML that the reporter writes: the profilename attribute and repeated
 * table elements fill SpecificationReport. Key reads attributes, and Field reads attributes plus
 * its element text. DisplayName and ProfileInfo are skipped by XmlSerializer.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CadLib5dPlugin.Specifications {
    [XmlRoot("data_exported")]
    [System.Serializable]
    public class SpecificationReport { 
        [XmlIgnore]
        public string DisplayName { get; set; }
        
        [XmlAttribute("profilename")]
        public string ProfileName { get; set; }
        
        [XmlElement("table")]
        public List<Table> Tables { get; set; }

        [XmlIgnore]
        public SpecificationReportProfile ProfileInfo { get; set; }
    }

    // describes key entity
    [System.Serializable]
    public class Key {
        [XmlAttribute("object")]
        public string ObjectHandle { get; set; }

        [XmlAttribute("element")]
        public string ElementId { get; set; }
    }

    [System.Serializable]
    public class Field {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("caption")]
        public string Caption { get; set; }

        /// <summary>
        /// Kept as the raw attribute text; it is not parsed into a bool.
        /// </summary>
        [XmlAttribute("readOnly")]
        public string ReadOnly { get; set; }

            [XmlText]
        public string Value { get; set; }
    }
}
