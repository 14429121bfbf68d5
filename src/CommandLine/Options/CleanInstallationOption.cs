/*
 * Flag option: Parse sets CleanInstallation from whether -ci or -cleaninstallation appears,
 * ignoring letter case. Absence yields false, and any argument written after the flag is not read
 * by this option.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class CleanInstallationOption : CommandLineOption
    {
        public CleanInstallationOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.CleanInstallation = CommandLineParser.ExistsOption(a, co);
            };

            ShortCommand = "ci";
            LongCommand = "cleaninstallation";
            Description = "Ensures that the web installation corresponds exactly to the installed packages and/or it will execute all steps of the database migration without the latest migration scripts.";
            Usages = new[] { "-ci" };
        }
    }
}
