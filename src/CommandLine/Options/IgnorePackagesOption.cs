/*
 * Defines the "ipkg"/"ignorepackages" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into InputIgnorePackages.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnorePackagesOption : CommandLineOption
    {
        public IgnorePackagesOption()
        {
            // The package ids stay one semicolon-separated string; nothing here splits them or
            // looks them up.
            Option = (c, a, co) => c.InputIgnorePackages = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "ipkg";
            LongCommand = "ignorepackages";
            Description = "List of packages, which will be ignored.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}ignorepackages <PackageId>;<PackageId>;...",
            };
        }
    }
}
