/*
 * Defines the "iso"/"ignoresqlobjects" flag, which stores the result of
 * CommandLineParser.ExistsOption in IgnoreSQLObjects.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreSQLObjectsOption : CommandLineOption
    {
        public IgnoreSQLObjectsOption()
        {
            // ForceIndivPackagesOption sets a separate property, and this lambda does not consult
            // it.
            Option = (c, a, co) => c.IgnoreSQLObjects = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "iso";
            LongCommand = "ignoresqlobjects";
            Description = "Ignores all sql objects.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}iso",
            };
        }
    }
}
