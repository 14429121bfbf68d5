/*
 * Registers the plenv command. Its handler creates an EnvironmentManager for the parsed command
 * and output, then hands it the first two positional arguments without looking at them. Finding
 * the default files is therefore up to the manager.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Prepares the application and partner web servers of an environment and preloads the
    /// packages of a new licence into their caches, defaulting to environment.json and
    /// newlicence.json.
    /// </summary>
    public class PreloadEnvironmentOperation : CommandLineOperation
    {
        public PreloadEnvironmentOperation() : base()
        {
            Operation = (c, o) =>
            {
                var env = new EnvironmentManager(c, o);
                // Arg1 names the environment and Arg2 the new licence, each as a file name or as
                // JSON content. A missing one is passed on as it is.
                env.PreloadEnvironment(c.Arg1, c.Arg2);
            };

            ShortCommand = "plenv";
            LongCommand = "preloadenvironment";

            Description = "Preloads the packages of the new licence into the caches of the web servers of the environment. " +
                "If no first arguments specified, it searches for a file 'environment.json'. " +
                "If no second arguments specified, it searches for a file 'newlicence.json'.";
            // The usages are built from the short command. A licence argument appears only after
            // an environment argument.
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand}", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name>", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content>",
                $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name> <newlicence file-name>", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content> <newlicence json content>" };
        }
    }
}
