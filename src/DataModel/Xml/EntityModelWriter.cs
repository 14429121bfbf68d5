using GalmeZo.Common;
using GalmeZo.DataModel.Xml.Serialization;
using System;
using System.IO;
using System.Xml.Linq;
using GalmeZo.DataModel.Model;

namespace GalmeZo.DataModel.Xml
{
    /// <summary>
    /// The XML entity model writer class.
    /// </summary>
    public class EntityModelWriter
    {
        private IOutput Output { get; }
        private string WorkingDirectory { get; }
        /// <summary>
        /// With working directory "C:\w" this gives "C:\w\Data\Model".
        /// </summary>
        private string ModelFolder => Path.Combine(WorkingDirectory, @"Data", @"Model");

        /// <summary>
        /// Initializes a new instance of EntityModelWriter class.
        /// </summary>
        /// <param name="strWorkingDirectory">
        /// The working directory. May not be null or empty.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown if working directory is null or empty.
        /// </exception>
        public EntityModelWriter(string strWorkingDirectory, IOutput output)
        {
            if (string.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException(nameof(strWorkingDirectory));
            }
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            WorkingDirectory = strWorkingDirectory;
            Output = output;
        }

        /// <summary>
        /// Writes the XML entity model.
        /// </summary>
        /// <param name="entity">
        /// The entity. May not be null.
        /// </param>
        public string Write(Entity entity)
        {
            return Write(entity, null);
        }

        /// <summary>
        /// Writes the XML entity model.
        /// </summary>
        /// <param name="entity">
        /// The entity. May not be null.
        /// </param>
        /// <param name="strFile">
        /// The XML model file name (null to get it automatically from entity name).
        /// </param>
        public string Write(Entity entity, string strFile)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            XDocument document = EntitySerializer.Serialize(entity);
            if (string.IsNullOrEmpty(strFile))
            {
                // The folder is created only when the file name is derived. When a file is passed
                // explicitly, its directory must already exist.
                if (!Directory.Exists(ModelFolder))
                {
                    Directory.CreateDirectory(ModelFolder);
                }
                // An entity named "Customer" is written to "<ModelFolder>\Customer.xml".
                strFile = Path.Combine(ModelFolder, entity.Name + ".xml");
            }
            if (File.Exists(strFile))
            {
                // This load sits outside the try, so a malformed existing file throws its own XML
                // exception unwrapped.
                XDocument document0 = XDocument.Load(strFile);
                // The string forms are compared, so an unchanged model leaves the file and its
                // timestamp untouched. The path is returned either way.
                if (document.ToString().Equals(document0.ToString()))
                {
                    Output.Print("Skipping file '" + strFile + "' because there are no changes.");
                    return strFile;
                }
            }
            try
            {
                document.Save(strFile);
                Output.Print("Generated file '" + strFile + "'.");
            }
            catch (Exception e)
            {
                throw new Exception("Saving XML model file '" + strFile + "' failed. Reason: " + e.Message);
            }
            return strFile;
        }
    }
}
