/*
 * Defines the "cipf" / "createinstalledpackagesfile" operation. Its delegate creates a
 * RepositoryManager and passes c.Arg1, a licence file name or licence JSON, which the first usage
 * form leaves out.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Repository;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateInstalledPackagesFileOperation : CommandLineOperation
    {
        public CreateInstalledPackagesFileOperation() : base()
        {
            Operation = (c, o) =>
            {
                var rep = new RepositoryManager(c, o);
                // When the argument is omitted, c.Arg1 is forwarded as whatever it holds then. No
                // default is chosen in this delegate.
                rep.CreateInstalledPackagesFile(c.Arg1);
            };

            ShortCommand = "cipf";
            LongCommand = "createinstalledpackagesfile";
            Description = "Creates a packages.json file based on a licence.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}createinstalledpackagesfile", $"{CommandLineParser.CommandPrefix}createinstalledpackagesfile <Licence-File>",
                $"{CommandLineParser.CommandPrefix}createinstalledpackagesfile <Licence JSON>" };
        }
    }
}
