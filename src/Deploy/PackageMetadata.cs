/*
 * Holds a package's name and a sequence of DLL entries, both settable after construction.
 */
#region Imports

using System.Collections.Generic;

#endregion

namespace GalmeZo.Deploy
{
    public class PackageMetadata
    {
        #region Properties

        public string Name { get; set; }
        public IEnumerable<string> Dlls { get; set; }

        #endregion
    }
}
