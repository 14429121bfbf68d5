/*
 * Reports the version and file location of the assembly that holds this resolver, preferring its
 * informational version attribute.
 */
using System;
using System.Reflection;
using GalmeZo.Common;
using GalmeZo.SelfUpdate.Resolver;
using NuGet.Versioning;


namespace GalmeZo.SelfUpdate.Resolver
{
    public class AssemblyResolver : IAssemblyResolver
    {
        public NuGetVersion GetVersion()
        {
            var assembly = typeof(AssemblyResolver).Assembly;

            // Falls back to the four-part assembly version, e.g. 1.2.3.0.
            return GetExecutableVersion(assembly) ?? new LegacyNuGetVersion(assembly.GetName().Version.ToString(4));
        }

        public string GetAssemblyPath()
        {
            return typeof(AssemblyResolver).Assembly.Location;
        }

        private static NuGetVersion GetExecutableVersion(Assembly assembly)
        {
            try
            {
                // Without the attribute, reading InformationalVersion throws; any exception
                // returns null, so GetVersion uses the fallback.
                return new LegacyNuGetVersion(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion);
            }
            catch
            {
                return null;
            }
        }
    }
}
