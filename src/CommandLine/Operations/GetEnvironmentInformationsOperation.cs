/*
 * Defines the "gei" / "getenvironmentinformations" operation. Its delegate creates a
 * SystemInformationManager and passes c.Arg1, the environment as inline JSON or a JSON file name.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class GetEnvironmentInformationsOperation : CommandLineOperation
    {
        public GetEnvironmentInformationsOperation() : base()
        {
            Operation = (c, o) =>
            {
                var sys = new SystemInformationManager(c, o);
                // Whether c.Arg1 is JSON content or a file path is not decided in this delegate.
                sys.GetEnvironmentInformations(c.Arg1);
            };

            ShortCommand = "gei";
            LongCommand = "getenvironmentinformations";
            Description = "Returns all the informations about the specified environment.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json content>", $"{CommandLineParser.CommandPrefix}{ShortCommand} <environment json file>" };
        }
    }
}
