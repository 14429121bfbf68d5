/*
 * Defines the "gsi" / "getserverinformations" operation. Its delegate creates a
 * SystemInformationManager and calls GetServerInformations with no argument, so an optional -cs
 * value is not passed to that call directly; only c and o go to the constructor.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class GetServerInformationsOperation : CommandLineOperation
    {
        public GetServerInformationsOperation() : base()
        {
            Operation = (c, o) =>
            {
                var sys = new SystemInformationManager(c, o);
                sys.GetServerInformations();
            };

            ShortCommand = "gsi";
            LongCommand = "getserverinformations";
            Description = "Returns all the informations about the current server. " +
                 "If a connectionstring is provided, the informations are provided by the sql server.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand}", $"{CommandLineParser.CommandPrefix}{ShortCommand} -cs <connectionstring>" };
        }
    }
}
