using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that migrates a database to the installed packages: migration scripts of
    /// updated packages, missing tables, indexes, relations, sql objects, data and versions.
    /// </summary>
    public class MigrateDBOperation : CommandLineOperation
    {
        public MigrateDBOperation()
        {
            Operation = (Command c, IOutput i) => {
                var migrationManager = new DBMigrationManager(c, i);
                // The packages come from -w, the database from -cs.
                migrationManager.MigrateDB();
            };
            ShortCommand = "mdb";
            LongCommand = "migratedb";
            Description = "Migrates the database of the connectionstring to the installed packages of the working directory. Migration scripts of updated packages, missing tables, indexes, relations, sql objects, missing base data, standard data and the package versions are applied.";
            // Seven progress steps in the migration manager and twelve in the migration itself.
            TotalActions = 19;
            Usages = new string[]
            {
                $"{CommandLineParser.CommandPrefix}migratedb -cs <connectionstring> -w <directory>",
                $"{CommandLineParser.CommandPrefix}migratedb -cs <connectionstring> -w <directory> -trantype <Single|Package|Statement>",
                $"{CommandLineParser.CommandPrefix}migratedb -cs <connectionstring> -w <directory> -ibd -isd -iso -imt -iix -irel",
                $"{CommandLineParser.CommandPrefix}migratedb -cs <connectionstring> -w <directory> -wf"
            };
        }
    }
}
