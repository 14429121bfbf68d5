namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// Marks an element of a dependency graph (a resolved package entry).
    /// </summary>
    public interface IDependencyElement
    {
    }
}
