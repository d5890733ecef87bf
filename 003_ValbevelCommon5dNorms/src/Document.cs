using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Serilog;
using Valbevel.Common5d.Norms.Specifications;

namespace Valbevel.Common5d.Norms
{
    /// <summary>
    /// The 5D document, which the plug-in and the estimating application exchange.
    /// </summary>
    [Serializable]
    [XmlRoot("Document")]
    public class Document
    {
        [XmlAttribute]
        public DocumentStatus Status { get; set; }

        /// <summary>
        /// dd.MM.yyyy HH.mm.ss
        /// </summary>
        [XmlAttribute]
        public string DateTime { get; set; }

        [XmlAttribute]
        public string CreatingApplication { get; set; }

        /// <summary>
        /// Идентификатор проекта (NormsMetaData.DocumentId)
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string NormBase { get; set; }

        [XmlAttribute]
        public string BaseDate { get; set; }

        [XmlAttribute]
        public string PriceDate { get; set; }

        [XmlAttribute]
        public string LegalName { get; set; }

        [XmlArray("Sections")]
        [XmlArrayItem("Section")]
        public List<Section> Sections { get; set; }

        [XmlArray("ObjectParameters")]
        [XmlArrayItem("Parameter")]
        public List<Parameter> ObjectParameters { get; set; }

        [XmlArray("Elements")]
        [XmlArrayItem("Element")]
        public List<Element> Elements { get; set; } = new List<Element>();

        [XmlArray("Specifications")]
        [XmlArrayItem("Specification")]
        public List<Specification> Specifications { get; set; }

        /// <summary>
        /// The document as XML text whose declaration names the encoding, ready to be written in
        /// that encoding; characters it cannot hold are written as character references. Null when
        /// it cannot be serialized.
        /// </summary>
        public string SerializeToXmlWithEncoding(Encoding encoding, bool indent)
        {
            try
            {
                var settings = new XmlWriterSettings { Indent = indent };
                using (var text = new EncodedStringWriter(encoding))
                {
                    using (var writer = XmlWriter.Create(text, settings))
                        new XmlSerializer(typeof(Document)).Serialize(writer, this);

                    // The references are made here: the writer's own (its encoder fallback) throw under
                    // Mono. The serializer puts such characters only in values, where a reference may stand.
                    return Regex.Replace(text.ToString(), @"[\uD800-\uDBFF][\uDC00-\uDFFF]|[^\x00-\x7F]", m =>
                        encoding.GetString(encoding.GetBytes(m.Value)) == m.Value ? m.Value : $"&#x{char.ConvertToUtf32(m.Value, 0):X};");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to serialize the 5D document");
                return null;
            }
        }

        private sealed class EncodedStringWriter : StringWriter
        {
            private readonly Encoding _encoding;

            public EncodedStringWriter(Encoding encoding) => _encoding = encoding;

            public override Encoding Encoding => _encoding;
        }
    }
}
