namespace GalmeZo.Packaging
{
    /// <summary>
    /// Builds a NuGet package (.nupkg) from a package's manifest and project folders.
    /// </summary>
    public interface IPackagePacker
    {
        /// <summary>
        /// Packs the package with the given id; without an id, the single manifest of the working
        /// directory is used.
        /// </summary>
        /// <param name="strPackageId">package identifier or empty</param>
        void Pack(string strPackageId);
    }
}
