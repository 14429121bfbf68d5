/*
 * Defines the "gdbd" / "getdbdependencies" operation. Its delegate creates a DBDependencyManager
 * and passes c.Arg1, optional licence JSON content. The connection string and working directory
 * come through -cs and -w.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class GetDBDependenciesOperation : CommandLineOperation
    {
        public GetDBDependenciesOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dbd = new DBDependencyManager(c, o);
                // When no licence JSON is given, c.Arg1 is still passed unchanged.
                dbd.GetDBDependencies(c.Arg1);
            };

            ShortCommand = "gdbd";
            LongCommand = "getdbdependencies";
            Description = "Get all database dependencies based on the informations in the database (adnversion) and the web application.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}getdbdependencies -cs <connectionstring> -w <workingdirectory>",
                $"{CommandLineParser.CommandPrefix}getdbdependencies <Licence JSONContent> -cs <connectionstring> -w <workingdirectory>" };
        }
    }
}
