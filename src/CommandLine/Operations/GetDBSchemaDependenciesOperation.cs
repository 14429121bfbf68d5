/*
 * Defines the "gdbschd" / "getdbschemadependencies" operation. Like "gdbd", it creates a
 * DBDependencyManager, but it passes a schema name first and optional licence JSON second.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class GetDBSchemaDependenciesOperation : CommandLineOperation
    {
        public GetDBSchemaDependenciesOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dbd = new DBDependencyManager(c, o);
                // Argument order differs from "gdbd": the licence JSON sits in c.Arg2 here, not
                // c.Arg1, so the two usages are not interchangeable.
                dbd.GetDBSchemaDependencies(c.Arg1, c.Arg2);
            };

            ShortCommand = "gdbschd";
            LongCommand = "getdbschemadependencies";
            Description = "Get all database dependencies based on the informations in the database (adnversion) in the specified db schema and the web application.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}getdbschemadependencies <db schema> -cs <connectionstring> -w <workingdirectory>",
                $"{CommandLineParser.CommandPrefix}getdbschemadependencies <db schema> <Licence JSONContent> -cs <connectionstring> -w <workingdirectory>" };
        }
    }
}
