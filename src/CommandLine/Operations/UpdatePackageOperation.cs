using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Deploy;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Updates an installed package to the newest or the given version; with -e the tool updates
    /// itself instead.
    /// </summary>
    public class UpdatePackageOperation : CommandLineOperation
    {
        public UpdatePackageOperation() : base()
        {
            Operation = (c, o) =>
            {
                var packageManager = new PackageManager(c, o);
                // Arg1 is the package id and Arg2 the optional version; -e sets IsSelfUpdate.
                packageManager.UpdatePackage(c.Arg1, c.Arg2, c.IsSelfUpdate);
            };

            ShortCommand = "u";
            LongCommand = "update";
            Description = "Updates an installed package to the latest or the given version. With -e the tool updates itself.";
            // Touching web.config, deploying and building web.config are reported.
            TotalActions = 3;
            Usages = new string[]
            {
                $"{CommandLineParser.CommandPrefix}update <PackageId>",
                $"{CommandLineParser.CommandPrefix}update <PackageId> <Version>",
                $"{CommandLineParser.CommandPrefix}update {CommandLineParser.OptionPrefix}e",
                $"{CommandLineParser.CommandPrefix}update {CommandLineParser.OptionPrefix}e <Version>"
            };
        }
    }
}
