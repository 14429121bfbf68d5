/*
 * Defines the "cfg"/"configuration" option, which stores the parameter read by
 * CommandLineParser.GetOptionParameter in Configuration.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ConfigurationOption : CommandLineOption
    {
        public ConfigurationOption()
        {
            // The value is stored unchecked; this lambda neither enforces Release or Debug nor
            // applies the Release default.
            Option = (c, a, co) => c.Configuration = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "cfg";
            LongCommand = "configuration";
            Description = "Valid configurations are: Release, Debug. Release is the default configuration.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}cfg <Configuration>",
            };
        }
    }
}
