/*
 * Flag option, internal to the assembly yet still created by the parser's reflection.
 * IgnoreNotAvailablePackages is true only when -inap or -ignorenotavailablepackages appears,
 * ignoring case.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    internal class IgnoreNotAvailablePackagesOption : CommandLineOption
    {
        public IgnoreNotAvailablePackagesOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.IgnoreNotAvailablePackages = CommandLineParser.ExistsOption(a, co);
            };

            ShortCommand = "inap";
            LongCommand = "ignorenotavailablepackages";
            Description = "Ignores not available packages.";
            Usages = new[] { "-inap" };
        }
    }
}
