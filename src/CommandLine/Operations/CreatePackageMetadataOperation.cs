/*
 * Defines the "cpmd" / "CreatePackageMetadata" operation. Its delegate creates a PackageManager
 * and passes c.Arg1. According to the usage lines, c.Arg1 is omitted or holds a licence file, a
 * manifest file or JSON content.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Deploy;

namespace GalmeZo.CommandLine.Operations
{
    public class CreatePackageMetadataOperation : CommandLineOperation
    {
        public CreatePackageMetadataOperation() : base()
        {
            Operation = (c, o) =>
            {
                var pkg = new PackageManager(c, o);
                pkg.CreatePackageMetadata(c.Arg1);
            };

            ShortCommand = "cpmd";
            LongCommand = "CreatePackageMetadata";
            Description = "Create a package metadata file for all packages of a licence file or manifest file (nuspec) in development.";
            // These usage strings are fixed text, so a change to ShortCommand or CommandPrefix
            // does not show up in them.
            Usages = new string[] { "-cpmd", "-cpmd <Licence file>", "-cpmd <Manifest file>", "-cpmd <JSONContent>" };
        }
    }
}
