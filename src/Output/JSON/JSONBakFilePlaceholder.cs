using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    /// <summary>
    /// Describes a backup file by name, the paths it is found under and its size in bytes.
    /// </summary>
    [DataContract]
    public class JSONBakFilePlaceholder
    {
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the array of paths.
        /// </summary>
        [DataMember]
        public string[] Paths { get; set; }

        /// <summary>
        /// Gets or sets the size of the file in bytes.
        /// </summary>
        [DataMember]
        public long Size { get; set; }
    }
}
