/*
 * Defines the "ais" command-line operation. Its stored delegate creates an IndivPackageManager
 * from c and o and passes it c.Arg1, which the usage line fills with a json file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Indiv;

namespace GalmeZo.CommandLine.Operations
{
    public class AcceptIndividualisationsOperation : CommandLineOperation
    {
        public AcceptIndividualisationsOperation() : base()
        {
            // The delegate is only stored here and runs later. Nothing in it checks c.Arg1 for
            // null or a missing file.
            Operation = (c, o) =>
            {
                var ipm = new IndivPackageManager(c, o);
                ipm.AcceptIndividualisations(c.Arg1);
            };

            ShortCommand = "ais";
            LongCommand = "acceptindividualisations";
            Description = "Accept a list of individualisation in a json file as wanted. This enables the tracking of changes in the standard. "
                 + "It creates a hash file (*.hash) of a standard-file beside the indiv-file.";
            // The usage is built from ShortCommand, so renaming it also changes the help text.
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <json-file>" };
        }
    }
}
