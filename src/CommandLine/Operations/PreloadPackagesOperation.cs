/*
 * Defines the "plp" / "preloadpackages" operation. Its delegate creates a PackageManager and
 * passes c.Arg1, a licence file. According to the help text, its packages go into the NuGet cache.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Deploy;

namespace GalmeZo.CommandLine.Operations
{
    public class PreloadPackagesOperation : CommandLineOperation
    {
        public PreloadPackagesOperation() : base()
        {
            Operation = (c, o) =>
            {
                var pkg = new PackageManager(c, o);
                pkg.PreloadPackages(c.Arg1);
            };

            ShortCommand = "plp";
            LongCommand = "preloadpackages";
            Description = "Preloads the packages defined in the licences into the NuGet-cache.";
            TotalActions = 3;
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}preloadpackages <Licence file>" };
        }
    }
}
