/*
 * Registers "dd"/"deploydata", whose action creates a DataFileManager and calls DeployData with an
 * optional data type and package id.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class DeployDataOperation : CommandLineOperation
    {
        public DeployDataOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataFileManager = new DataFileManager(c, i);
                // Both values are forwarded even when missing: "deploydata" passes neither and
                // "deploydata base" passes only the type. This lambda applies none of the defaults
                // the description names.
                dataFileManager.DeployData(c.Arg1, c.Arg2);
            };
            ShortCommand = "dd";
            LongCommand = "deploydata";
            Description = "Installs or updates all data of the given type (base or reference). If no type is defined, then base data will be installed. If no package-id is provided, then all data of the given type of all installed packages will be installed.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}deploydata",
                $"{CommandLineInterface.ShortCommandPrefix}deploydata <type>",
                $"{CommandLineInterface.ShortCommandPrefix}deploydata <type> <packageid>"
            };
        }
    }
}
