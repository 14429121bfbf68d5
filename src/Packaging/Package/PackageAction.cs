namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// What a deploy does with a package.
    /// </summary>
    public enum PackageAction
    {
        None = 0,
        Install = 1,
        Update = 2,
        Uninstall = 3
    }
}
