/*
 * Defines the "dif" / "deleteindivfile" operation. Its delegate creates an IndivPackageManager and
 * passes c.Arg1, the file naming the individualisation to delete.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Indiv;

namespace GalmeZo.CommandLine.Operations
{
    public class DeleteIndivFileOperation : CommandLineOperation
    {
        public DeleteIndivFileOperation() : base()
        {
            Operation = (c, o) =>
            {
                var ipm = new IndivPackageManager(c, o);
                // The description mentions an indiv package id, but this delegate reads none. Only
                // c.Arg1 is passed, along with c and o.
                ipm.DeleteIndivFile(c.Arg1);
            };

            ShortCommand = "dif";
            LongCommand = "deleteindivfile";
            Description = "Deletes an individualisation (file, sql-object, entity or data-file) and its references in all indiv-packages if no indiv package id is defined.";
            Description = "Deletes an individualisation (file, sql-object, entity or data-file) and its references in all indiv-packages if no indiv package id is defined.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}deleteindivfile <file>" };
        }
    }
}
