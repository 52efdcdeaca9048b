/*
 * Reads one object of type T from an XML file and writes one to a file, each time through a new
 * XmlSerializer for T. The file stream is closed even when serialization throws.
 */
using System.IO;
using System.Xml.Serialization;

namespace Norrano.Xml
{
    #region XmlGenerater
    /// <summary>
    /// Reads and writes one object as an XML file through XmlSerializer.
    /// </summary>
    public static class XmlGenerater
    {
        /// <summary>
        /// Deserializes; nothing is caught, so a missing file or malformed XML throws to the
        /// caller.
        /// </summary>
        public static T SerializeObjectFromXML<T>(string filePath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            //
            using (FileStream stream = File.OpenRead(filePath))
            {
                return (T)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// File.Create replaces any existing file.
        /// </summary>
        public static void SerializeObjectToXML<T>(T value, string filePath)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            //
            using (FileStream stream = File.Create(filePath))
            {
                serializer.Serialize(stream, value);
            }
        }
    }
    #endregion
}
