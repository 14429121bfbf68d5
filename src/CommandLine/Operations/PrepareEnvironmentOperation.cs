/*
 * Registers "prepenv"/"prepareenvironment", whose action creates an EnvironmentManager and calls
 * PrepareEnvironment with an optional environment source.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class PrepareEnvironmentOperation : CommandLineOperation
    {
        public PrepareEnvironmentOperation()
        {
            Operation = (Command c, IOutput i) => {
                var environmentManager = new EnvironmentManager(c, i);
                // Arg1 may be an environment file name, JSON content or absent; it is forwarded
                // unchanged, and this lambda makes no distinction between these cases.
                environmentManager.PrepareEnvironment(c.Arg1);
            };
            ShortCommand = "prepenv";
            LongCommand = "prepareenvironment";
            Description = "Prepares an environment for starts the update process.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}prepenv",
                $"{CommandLineInterface.ShortCommandPrefix}prepenv <environment file-name>",
                $"{CommandLineInterface.ShortCommandPrefix}prepenv <environment json content>"
            };
        }
    }
}
