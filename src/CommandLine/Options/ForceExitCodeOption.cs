/*
 * Defines the "fec"/"forceexitcode" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into InputForceExitCode.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ForceExitCodeOption : CommandLineOption
    {
        public ForceExitCodeOption()
        {
            // The code is kept as text, for example "0" from "-fec 0"; nothing here converts it to
            // an integer.
            Option = (c, a, co) => c.InputForceExitCode = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "fec";
            LongCommand = "forceexitcode";
            Description = "Forces a specific exit code. This can be useful, when you are not interested in the outcome of an operation.";
            Usages = new String[] {
                "-fec 0",
            };

        }
    }
}
