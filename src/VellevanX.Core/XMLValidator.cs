/*
 * Turns objects into XML strings and back with XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace VellevanX.Core
{
    public static class XMLValidator
    {
        public static T FromXML<T>(string xml)
        {
            // The root element must be the one XmlSerializer expects for T, or Deserialize throws
            // InvalidOperationException.
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static string ToXML<T>(T value)
        {
            var names = new XmlSerializerNamespaces();
            // An empty prefix mapping stops the serializer from writing the xsi and xsd namespace
            // declarations on the root.
            names.Add("", "");
            using (var text = new StringWriter())
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value, names);
                // The XmlWriter may still hold output in a buffer, so it is flushed before the
                // StringWriter is read.
                writer.Flush();
                return text.ToString();
            }
        }
    }
}
