using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    /// <summary>
    /// Holds the path of one indiv file.
    /// </summary>
    [DataContract]
    public class JSONIndivFile
    {
        /// <summary>
        /// Gets or sets the path of an indiv file.
        /// </summary>
        [DataMember]
        public string Path { get; set; }
    }
}
