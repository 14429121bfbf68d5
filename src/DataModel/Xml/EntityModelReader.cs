using GalmeZo.DataModel.Model;
using GalmeZo.DataModel.Xml.Serialization;
using System;
using System.IO;
using System.Xml.Linq;

namespace GalmeZo.DataModel.Xml
{
    /// <summary>
    /// The XML entity model reader class.
    /// </summary>
    public class EntityModelReader
    {
        /// <summary>
        /// Reads an XML entity model.
        /// </summary>
        /// <param name="strEntityModelFile">
        /// The entity model XML file. May not be null or empty.
        /// </param>
        public Entity Read(string strEntityModelFile)
        {
            // Whitespace-only paths are rejected as well, and are reported as
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(strEntityModelFile))
            {
                throw new ArgumentNullException(nameof(strEntityModelFile));
            }
            if (!File.Exists(strEntityModelFile))
            {
                throw new FileNotFoundException(strEntityModelFile);
            }
            try
            {
                // Line info is kept so the XmlException thrown for a missing required attribute
                // can report line and position.
                XDocument document = XDocument.Load(strEntityModelFile, LoadOptions.SetLineInfo);
                return EntityDeserializer.Deserialize(document, strEntityModelFile);
            }
            catch (Exception e)
            {
                // Every failure, including deserializer XmlExceptions, surfaces as a plain
                // Exception that names the file and carries the original message.
                throw new Exception("Error reading file '" + strEntityModelFile + "': " + e.Message);
            }
        }
    }
}
