/*
 * Defines the "gpcs" / "generatepackagecleanupscript" operation. Its delegate creates a
 * DatabaseManager and passes the package id and an optional output file name.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class GeneratePackageCleanupScriptOperation : CommandLineOperation
    {
        public GeneratePackageCleanupScriptOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dms = new DatabaseManager(c, o);
                // According to the description, the script is printed when no file name is given.
                // This delegate forwards c.Arg2 either way and does no printing itself.
                dms.GeneratePackageCleanupScript(c.Arg1, c.Arg2);
            };

            ShortCommand = "gpcs";
            LongCommand = "generatepackagecleanupscript";
            Description = "Generates an SQL script that removes all entities and SQL objects of the component in the working directory from the database. Prints the result script, if a file name is provided it writes"
                + " the generated script to the file.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}generatepackagecleanupscript <PackageID>", $"{CommandLineParser.CommandPrefix}generatepackagecleanupscript <PackageID> <FileName>" };
        }
    }
}
