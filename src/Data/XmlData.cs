/*
 * Converts DrawingData to an XML string and back with one shared serializer, so the string written
 * by one method is what the other reads.
 */
using System.IO;
using System.Xml.Serialization;

namespace DimIQ
{
    /// <summary>Turns drawing data into the XML string that is kept per drawing, and back.</summary>
    public static class XmlData
    {
        /// <summary>
        /// Built once, because constructing an XmlSerializer for a type is costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(DrawingData));

        public static string SerializeXMLDrawingData(DrawingData drawingData)
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, drawingData);
                return writer.ToString();
            }
        }

        public static DrawingData DeSerializeXMLData(string xml)
        {
            using (var reader = new StringReader(xml))
                return (DrawingData)Serializer.Deserialize(reader);
        }
    }
}
