/*
 * Defines the "e"/"self" option, which sets IsSelfUpdate from CommandLineParser.ExistsOption and
 * SelfVersion from GetOptionParameter, using the same arguments for both.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class SelfOption : CommandLineOption
    {
        public SelfOption()
        {
            // Two separate reads cover the three usages ("-e", "-e *" and "-e <version>"); the
            // version is stored as typed, and nothing here maps "*" or an empty value to the
            // latest version.
            Option = (c, a, co) => {
                c.IsSelfUpdate = CommandLineParser.ExistsOption(a, co);
                c.SelfVersion = CommandLineParser.GetOptionParameter(a, co);
            };
            ShortCommand = "e";
            LongCommand = "self";
            Description = "Defines with version it will use to update itself. Standard behaviour is to use the latest version (empty or '*' means for latest version).";
            Usages = new String[] {
                $"-e",
                $"-e *",
                $"-e <version>",
            };
        }
    }
}
