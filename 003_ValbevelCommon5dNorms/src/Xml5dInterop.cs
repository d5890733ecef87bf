using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Serilog;
using Valbevel.Common5d.Costs;
using Valbevel.Common5d.Norms;

namespace Valbevel.Common5d
{
    /// <summary>
    /// Files exchanged with the estimating application: the 5D XML (windows-1251) and the costs XML.
    /// </summary>
    public static class Xml5dInterop
    {
        internal static Encoding Xml5dEncoding => Encoding.GetEncoding("windows-1251");

        /// <summary>
        /// Reads a 5D XML file in the encoding its declaration names; null when it cannot be read.
        /// </summary>
        public static Document LoadXml5D(string path)
        {
            return Load<Document>(path);
        }

        /// <summary>
        /// Writes the document as windows-1251 XML; false when it could not be written.
        /// </summary>
        public static bool SaveToXml5D(Document doc, string path)
        {
            try
            {
                var xml = doc.SerializeToXmlWithEncoding(Xml5dEncoding, true);
                if (string.IsNullOrEmpty(xml))
                    return false;
                File.WriteAllText(path, xml, Xml5dEncoding);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to write the 5D XML file {path}");
                return false;
            }
        }

        /// <summary>
        /// Reads a costs XML file; null when it cannot be read.
        /// </summary>
        public static CostsDocument LoadCosts(string path)
        {
            return Load<CostsDocument>(path);
        }

        private static T Load<T>(string path) where T : class
        {
            try
            {
                using (var stream = File.OpenRead(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to read {typeof(T).Name} from {path}");
                return null;
            }
        }
    }
}
