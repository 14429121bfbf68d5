/*
 * Registers "uai"/"unacceptindividualisation", the counterpart of "ai", whose action creates an
 * IndivPackageManager and calls UnacceptIndividualisation for one indiv file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Indiv;

namespace GalmeZo.CommandLine.Operations
{
    public class UnacceptIndividualisationOperation : CommandLineOperation
    {
        public UnacceptIndividualisationOperation()
        {
            Operation = (Command c, IOutput i) => {
                var indivPackageManager = new IndivPackageManager(c, i);
                // Unlike acceptance, no standard file is needed and only Arg1, the indiv file, is
                // forwarded; the usage is built from ShortCommand as "-uai <indiv-file>".
                indivPackageManager.UnacceptIndividualisation(c.Arg1);
            };
            ShortCommand = "uai";
            LongCommand = "unacceptindividualisation";
            Description = "Unaccept an individualisation as wanted. It removes the hash file (*.hash) beside the indiv-file.";
            Usages = new string[] 
            {
                "-" + ShortCommand + " <indiv-file>"
            };
        }
    }
}
