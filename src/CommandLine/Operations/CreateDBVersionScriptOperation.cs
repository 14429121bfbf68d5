/*
 * Registers "cdbv"/"createdbversionscript"; its action builds a DatabaseVersionManager and calls
 * CreateDBVersionScript with an optional target sql file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateDBVersionScriptOperation : CommandLineOperation
    {
        public CreateDBVersionScriptOperation()
        {
            Operation = (Command c, IOutput i) => {
                var databaseVersionManager = new DatabaseVersionManager(c, i);
                // Arg1 is the <sql file> of the second usage; with the first usage no file is
                // given, Arg1 is passed through unchanged and the manager gets no name.
                databaseVersionManager.CreateDBVersionScript(c.Arg1);
            };
            ShortCommand = "cdbv";
            LongCommand = "createdbversionscript";
            Description = "Creates a sql script to update the version table.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}createdbversionscript",
                $"{CommandLineInterface.ShortCommandPrefix}createdbversionscript <sql file>"
            };
        }
    }
}
