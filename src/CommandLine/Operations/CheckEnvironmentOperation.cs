/*
 * Defines the "chkenv" / "checkenvironment" operation. Its delegate creates an EnvironmentManager
 * and forwards two arguments. According to the usage list, each argument may be a file name or
 * inline JSON, and either may be left out.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class CheckEnvironmentOperation : CommandLineOperation
    {
        public CheckEnvironmentOperation() : base()
        {
            Operation = (c, o) =>
            {
                var pkg = new EnvironmentManager(c, o);
                // Nothing here tells a file name from JSON content or applies the default file
                // names. Both arguments go through unchanged.
                pkg.CheckEnvironment(c.Arg1, c.Arg2);
            };

            ShortCommand = "chkenv";
            LongCommand = "checkenvironment";

            Description = "Checks if the environment is reachable and up to date. " +
                "If no first arguments specified, it searches for a file 'environment.json'. " +
                "If no second arguments specified, it searches for a file 'newlicence.json'.";
            // The seven forms cover no argument, one argument given as a file or as JSON, and the
            // four file/JSON pairings of two arguments. They spell "checkenvironment" out as fixed
            // text.
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}checkenvironment", $"{CommandLineParser.CommandPrefix}checkenvironment <environment file-name>", $"{CommandLineParser.CommandPrefix}checkenvironment <environment json content>",
                $"{CommandLineParser.CommandPrefix}checkenvironment <environment file-name> <newlicence file-name>", $"{CommandLineParser.CommandPrefix}checkenvironment <environment json content> <newlicence file-name>",
                $"{CommandLineParser.CommandPrefix}checkenvironment <environment file-name> <newlicence json content>", $"{CommandLineParser.CommandPrefix}checkenvironment <environment json content> <newlicence json content>" };
        }
    }
}
