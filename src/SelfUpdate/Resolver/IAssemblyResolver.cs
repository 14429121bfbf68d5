using NuGet.Versioning;

namespace GalmeZo.SelfUpdate.Resolver
{
    /// <summary>
    /// Tells the self-update which version is running and where its file lies.
    /// </summary>
    public interface IAssemblyResolver
    {
        NuGetVersion GetVersion();

        string GetAssemblyPath();
    }
}
