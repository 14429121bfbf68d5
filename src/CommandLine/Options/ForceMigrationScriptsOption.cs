/*
 * Defines the "fms"/"forcemigrationscripts" flag, which sets ForceMigrationScripts from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ForceMigrationScriptsOption : CommandLineOption
    {
        public ForceMigrationScriptsOption()
        {
            // The lambda writes only ForceMigrationScripts; this class does not choose which
            // installed packages have their migration scripts rerun.
            Option = (c, a, co) => c.ForceMigrationScripts = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "fms";
            LongCommand = "forcemigrationscripts";
            Description = "Forces the installation of the migrations scripts of packages, which are installed. This is useful, if a package is added again to the installation and the existing migration scripts will not work with the existing database.";
            // The usage text hardcodes "-" instead of CommandLineParser.OptionPrefix.
            Usages = new String[] {
                "-fms",
            };
        }
    }
}
