/*
 * Defines the "rd"/"resolvedependencies" flag, which stores the result of
 * CommandLineParser.ExistsOption in ResolveDependencies.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ResolveDependenciesOption : CommandLineOption
    {
        public ResolveDependenciesOption()
        {
            // The flag is stored whatever the operation; this lambda does not limit it to install,
            // update and uninstall.
            Option = (c, a, co) => c.ResolveDependencies = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "rd";
            LongCommand = "resolvedependencies";
            Description = "Resolves dependencies for the operations install, update and uninstall.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}rd",
            };
        }
    }
}
