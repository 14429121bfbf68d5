/*
 * Defines the "cev" / "createenvironmentversion" operation. Its delegate creates an
 * EnvironmentVersionManager and passes two arguments: the environment, as a file name or inline
 * JSON, and the target path for the environment version.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateEnvironmentVersionOperation : CommandLineOperation
    {
        public CreateEnvironmentVersionOperation() : base()
        {
            Operation = (c, o) =>
            {
                var env = new EnvironmentVersionManager(c, o);
                // The -crtmd flag from the third usage form is not read here. Only c.Arg1 and
                // c.Arg2 are passed on, together with c and o.
                env.CreateEnvironmentVersion(c.Arg1, c.Arg2);
            };

            ShortCommand = "cev";
            LongCommand = "createenvironmentversion";
            Description = "Creates a new environment version. Optional a metadata.json file can be created with metadata about the environment version.";
            TotalActions = 3;
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment file-name> <path to EnvironmentVersion>",
                $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content> <path to EnvironmentVersion>",
                $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content> <path to EnvironmentVersion> -crtmd" };
        }
    }
}
