/*
 * Defines the "dev"/"development" flag, which stores the result of CommandLineParser.ExistsOption
 * in IsDevelopement.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class DevelopmentOption : CommandLineOption
    {
        public DevelopmentOption()
        {
            Option = (c, a, co) => c.IsDevelopement = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "dev";
            LongCommand = "development";
            Description = "Environment is development.";
            // The usage is built from CommandLineParser.OptionPrefix, so it follows any change to
            // that prefix.
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}dev",
            };
        }
    }
}
