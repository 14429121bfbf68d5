using System.Text.Json.Serialization;

namespace GalmeZo.Output.JSON
{
    /// <summary>
    /// Read with System.Text.Json, unlike the DataContract types here; both properties must be
    /// present in the JSON or deserializing fails.
    /// </summary>
    public class JSONDataSetConfiguration
    {
        /// <summary>
        /// Gets or sets the packageId.
        /// </summary>
        [JsonRequired]
        public string PackageId { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        [JsonRequired]
        public string Type { get; set; }
    }
}
