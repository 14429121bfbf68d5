/*
 * Registers "dip"/"deleteindivpackage", whose action creates an IndivPackageManager and calls
 * DeleteIndivPackage for one indiv package id.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Indiv;

namespace GalmeZo.CommandLine.Operations
{
    public class DeleteIndivPackageOperation : CommandLineOperation
    {
        public DeleteIndivPackageOperation()
        {
            Operation = (Command c, IOutput i) => {
                var indivPackageManager = new IndivPackageManager(c, i);
                // Arg1 is the indiv package id; it is forwarded without a check, so an absent id
                // reaches DeleteIndivPackage as is.
                indivPackageManager.DeleteIndivPackage(c.Arg1);
            };
            ShortCommand = "dip";
            LongCommand = "deleteindivpackage";
            Description = "Deletes the indiv package definition and content in the indiv folder.";
            Usages = new string[]
            {
                "-deleteindivpackage <IndivPackageId>"
            };
        }
    }
}
