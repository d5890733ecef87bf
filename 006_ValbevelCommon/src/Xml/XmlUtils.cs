/*
 * XML helpers around XmlSerializer. Serializing and deserializing never throw: they log through
 * Serilog and return null or default(T), so callers must check the result. A third helper replaces
 * characters that XML cannot hold before the text is stored.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Serilog;

namespace Valbevel.Common.Xml
{
    public static class XmlUtils
    {
        /// <summary>
        /// Serializes obj with XmlSerializer; null when it cannot be serialized.
        /// </summary>
        public static string SerializeToXml<T>(T obj)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                // A plain StringWriter reports UTF-16, and XmlWriter writes the target writer's
                // encoding into the declaration; this UTF-8 subclass makes the declaration say
                // utf-8.
                using (var writer = new Utf8StringWriter())
                using (var xmlWriter = XmlWriter.Create(writer, settings))
                {
                    serializer.Serialize(xmlWriter, obj);
                    // Flush pushes buffered output into the StringWriter before ToString; without
                    // it the text can be cut short.
                    xmlWriter.Flush();
                    return writer.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to serialize {typeof(T).Name} to XML");
                return null;
            }
        }

        /// <summary>
        /// The text with every character that an XML document cannot hold replaced by replacement;
        /// null stays null.
        /// </summary>
        public static string ValidateXmlProperty(this string value, char replacement)
        {
            if (value == null)
                return null;

            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                // IsXmlSurrogatePair takes the low surrogate first, hence value[i + 1] before
                // value[i]. A valid pair is copied whole, and ++i skips its second half. A lone
                // surrogate fails IsXmlChar and is replaced, so "a", U+0001, "b" with '?' gives
                // "a?b".
                if (i + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[i + 1], value[i]))
                    sb.Append(value[i]).Append(value[++i]);
                else
                    sb.Append(XmlConvert.IsXmlChar(value[i]) ? value[i] : replacement);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Deserializes xml with XmlSerializer; default(T) for empty or unreadable text.
        /// </summary>
        public static T DeserializeFromXml<T>(string xml)
        {
            // Whitespace-only text also gives default(T), without any attempt to parse it.
            if (string.IsNullOrWhiteSpace(xml))
                return default;
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                using (var reader = new StringReader(xml))
                    return (T)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to deserialize {typeof(T).Name} from XML");
                return default;
            }
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
