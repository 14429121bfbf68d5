/*
 * Registers "cip"/"createindivpackage", whose action creates an IndivPackageManager over the
 * command and output and calls CreateIndivPackage.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Indiv;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateIndivPackageOperation : CommandLineOperation
    {
        public CreateIndivPackageOperation()
        {
            Operation = (Command c, IOutput i) => {
                var indivPackageManager = new IndivPackageManager(c, i);
                // Arg1 is the indiv package id from the only usage; this class forwards it without
                // any check.
                indivPackageManager.CreateIndivPackage(c.Arg1);
            };
            ShortCommand = "cip";
            LongCommand = "createindivpackage";
            Description = "Creates an indiv specification for a given package id.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}createindivpackage <IndivPackageId>"
            };
        }
    }
}
