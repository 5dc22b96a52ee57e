using System.IO;
using System.Xml.Serialization;

namespace CoreResources.Services
{
    public static class XmlTools
    {
        /// <summary>
        /// Zapisuje obiekt do pliku w formacie Xml.
        /// </summary>
        /// <typeparam name="T">typ serializowanego obiektu</typeparam>
        /// <param name="obj">serializowany obiekt</param>
        /// <param name="filePath">ścieżka zapisu</param>
        /// <param name="root">tekst markera początku elementu głównego</param>
        public static void Serialize<T>(T obj, string filePath, string root = null)
        {
            XmlSerializer ser;
            // A custom root name must be given again when reading; DeserializeFromXml always uses
            // the type's default root.
            if (!string.IsNullOrEmpty(root))
                ser = new XmlSerializer(typeof(T), new XmlRootAttribute(root));
            else
                ser = new XmlSerializer(typeof(T));

            // FileMode.Create truncates an existing file. If serialization throws partway, the
            // truncated or partial file remains.
            using (Stream writer = new FileStream(filePath, FileMode.Create))
            {
                ser.Serialize(writer, obj);
            }
        }

        /// <summary>
        /// Odczytuje obiekt z pliku w formacie Xml.
        /// </summary>
        /// <typeparam name="T">typ serializowanego obiektu</typeparam>
        /// <param name="obj">serializowany obiekt</param>
        /// <param name="path">ścieżka do pliku xml</param>
        public static void DeserializeFromXml<T>(out T obj, string path)
        {
            var ser = new XmlSerializer(typeof(T));

            // Throws if the file is missing, and throws if its root element does not match the
            // type's default root name.
            using (Stream reader = new FileStream(path, FileMode.Open))
            {
                obj = (T)ser.Deserialize(reader);
            }
        }
    }
}
