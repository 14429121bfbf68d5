using GalmeZo.Output.JSON;

using System;

namespace GalmeZo.Indiv.Common
{
    /// <summary>
    /// One entry per file or folder in an individualisation package, holding its path as recorded
    /// in the package metadata.
    /// </summary>
    public class IndivFile
    {
        #region Properties

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Converts this instance.
        /// </summary>
        /// <returns></returns>
        public JSONIndivFile Convert()
        {
            // Only Path is copied into the JSON form, so any field added here later also has to be
            // mapped in this method.
            return new JSONIndivFile()
            {
                Path = Path,
            };
        }

        #endregion
    }
}
