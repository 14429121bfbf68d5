/*
 * Registers the "ai"/"acceptindividualisation" command, whose action builds a fresh
 * IndivPackageManager from the parsed Command and the output sink and hands it two positional
 * values.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Indiv;

namespace GalmeZo.CommandLine.Operations
{
    public class AcceptIndividualisationOperation : CommandLineOperation
    {
        public AcceptIndividualisationOperation()
        {
            Operation = (Command c, IOutput i) => {
                var indivPackageManager = new IndivPackageManager(c, i);
                // Arg1 is passed as the indiv file and Arg2 as the standard file, in the same
                // order as the usage line "-ai <indiv-file> <standard-file>".
                indivPackageManager.AcceptIndividualisation(c.Arg1, c.Arg2);
            };
            ShortCommand = "ai";
            LongCommand = "acceptindividualisation";
            Description = "Accept an individualisation as wanted. This enables the tracking of changes in the standard. It creates a hash file (*.hash) of a standard-file beside the indiv-file.";
            Usages = new string[] 
            {
                "-" + ShortCommand + " <indiv-file> <standard-file>"
            };
        }
    }
}
