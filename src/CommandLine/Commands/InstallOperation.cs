/*
 * Operation selected by -i or -install. Its delegate builds a PackageManager from the parsed
 * Command and output, then installs Arg1 as the package id with Arg2 as the version.
 */
using System;
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Deploy;

namespace GalmeZo.CommandLine.Commands
{
    public class InstallOperation : CommandLineOperation
    {
        public InstallOperation()
            : base()
        {
            Operation = (c, i) =>
            {
                var packageManager = new PackageManager(c, i);
                // Arg2 stays unset when only the package id follows the flag.
                packageManager.InstallPackage(c.Arg1, c.Arg2);
            };

            ShortCommand = "i";
            LongCommand = "install";
            Description = "Installs a new package.";
            Usages = new[] { "-install <PackageId>", "-install <PackageId> <Version>" };
        }
    }
}
