/*
 * Defines the "fip"/"forceindivpackages" flag, which stores the result of
 * CommandLineParser.ExistsOption in ForceIndivPackages.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ForceIndivPackagesOption : CommandLineOption
    {
        public ForceIndivPackagesOption()
        {
            // Only this flag is set; the lambda does not read or change IgnoreSQLObjects.
            Option = (c, a, co) => c.ForceIndivPackages = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "fip";
            LongCommand = "forceindivpackages";
            Description = "Installs the sql objects of indiv packages, also when sql objects are ignored.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}fip",
            };
        }
    }
}
