/*
 * Registers "cl"/"createlicence", which writes a licence file. The action creates a LicenceManager
 * and calls CreateAndSaveLicence with up to two values; the usages allow a manifest file, raw JSON
 * content or nothing as the first.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.License;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateLicenceOperation : CommandLineOperation
    {
        public CreateLicenceOperation()
        {
            Operation = (Command c, IOutput i) => {
                var licenceManager = new LicenceManager(c, i);
                // Arg1 may be a manifest file path or JSON content and is passed unchanged, so
                // this lambda does not tell the two apart; Arg2 is the optional licence file name.
                licenceManager.CreateAndSaveLicence(c.Arg1, c.Arg2);
            };
            ShortCommand = "cl";
            LongCommand = "createlicence";
            Description = "Creates a 'Licence.json' file. If specified or a manifest file is found, the configuration 'local' reference to the package-id of the manifest file. An other option is to pass the content of the licence file as a parameter.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}createlicence",
                $"{CommandLineInterface.ShortCommandPrefix}createlicence <Manifest-File>",
                $"{CommandLineInterface.ShortCommandPrefix}createlicence <Manifest-File> <Licence file name>",
                $"{CommandLineInterface.ShortCommandPrefix}createlicence <JSONContent>",
                $"{CommandLineInterface.ShortCommandPrefix}createlicence <JSONContent> <Licence file name>",
            };
        }
    }
}
