/*
 * Defines the "lev" operation under the long name "loadenvironmentversion". Its delegate creates
 * an EnvironmentVersionManager and passes four arguments: the environment file or JSON, the
 * environment version path, and an optional username and password.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class LoadEnvironmentOperation : CommandLineOperation
    {
        public LoadEnvironmentOperation() : base()
        {
            Operation = (c, o) =>
            {
                var env = new EnvironmentVersionManager(c, o);
                // In the two-argument usage forms, c.Arg3 and c.Arg4 are still passed. The
                // credentials here are positional and do not come from the -user option.
                env.LoadEnvironment(c.Arg1, c.Arg2, c.Arg3, c.Arg4);
            };

            ShortCommand = "lev";
            LongCommand = "loadenvironmentversion";
            Description = "Loads an environment with an evironment version. "
                + "Optionally a username and password can specified. "
                + "This is recommended in remote powershell scenarios.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name> <path to EnvironmentVersion>",
                $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content> <path to EnvironmentVersion>",
                $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name> <path to EnvironmentVersion> <username> <password>" };
        }
    }
}
