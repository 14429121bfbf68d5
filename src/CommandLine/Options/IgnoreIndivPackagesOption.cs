/*
 * Defines the "iip"/"ignoreindivpackages" flag, which stores the result of
 * CommandLineParser.ExistsOption in IgnoreIndivPackages.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreIndivPackagesOption : CommandLineOption
    {
        public IgnoreIndivPackagesOption()
        {
            Option = (c, a, co) => c.IgnoreIndivPackages = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "iip";
            LongCommand = "ignoreindivpackages";
            Description = "All installed indiv packages will be ignored for the operation.";
            // The usage shows only the long form with OptionPrefix, although the short "iip"
            // command is defined as well.
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}ignoreindivpackages",
            };
        }
    }
}
