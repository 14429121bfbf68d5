using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that lists the differences between the database and the installed
    /// packages: tables, sql objects and data.
    /// </summary>
    public class ListDatabaseDifferencesOperation : CommandLineOperation
    {
        public ListDatabaseDifferencesOperation()
        {
            Operation = (Command c, IOutput i) => {
                var databaseDifferenceManager = new DatabaseDifferenceManager(c, i);
                // Arg1 is the optional JSON content that selects what is compared; without it
                // everything is compared.
                databaseDifferenceManager.ListDatabaseDifferences(c.Arg1);
            };
            ShortCommand = "ldbd";
            LongCommand = "listdatabasedifferences";
            Description = "Lists the differences of tables, sql objects and data between the database and the installed packages. A JSON content can select the kinds of objects and differences (Entities, SQLObjects, Data, Difference, OnlyInDatabase, MissingInDatabase, PackageId, ...).";
            Usages = new string[]
            {
                $"{CommandLineParser.CommandPrefix}listdatabasedifferences -cs <connectionstring> -w <directory>",
                $"{CommandLineParser.CommandPrefix}listdatabasedifferences <JSONContent> -cs <connectionstring> -w <directory>"
            };
        }
    }
}
