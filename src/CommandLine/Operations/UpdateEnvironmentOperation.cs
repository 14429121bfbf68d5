/*
 * Registers the uenv command. Its handler creates an EnvironmentManager for the parsed command and
 * output and passes it the first two positional arguments unchanged: the environment and the new
 * licence.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Updates every server of an environment to the packages of a new licence, defaulting to
    /// environment.json and newlicence.json.
    /// </summary>
    public class UpdateEnvironmentOperation : CommandLineOperation
    {
        public UpdateEnvironmentOperation() : base()
        {
            Operation = (c, o) =>
            {
                var env = new EnvironmentManager(c, o);
                // Either argument may be a file name or JSON content. An absent one reaches the
                // manager as it is, and the manager then looks for the default file.
                env.UpdateEnvironment(c.Arg1, c.Arg2);
            };

            ShortCommand = "uenv";
            LongCommand = "updateenvironment";

            Description = "Updates all servers of the environment to the new licence. " +
                "If no first arguments specified, it searches for a file 'environment.json'. " +
                "If no second arguments specified, it searches for a file 'newlicence.json'.";
            // Seven usages cover every pairing of file name and JSON content, written with the
            // short command. The licence argument always follows an environment argument.
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand}", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name>", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content>",
                $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name> <newlicence file-name>", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content> <newlicence file-name>",
                $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name> <newlicence json content>", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content> <newlicence json content>" };
        }
    }
}
