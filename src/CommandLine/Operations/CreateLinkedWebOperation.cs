/*
 * Registers "clw"/"createlinkedweb"; its action builds a LinkedWebManager and calls
 * CreateLinkedWeb with two directories.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateLinkedWebOperation : CommandLineOperation
    {
        public CreateLinkedWebOperation()
        {
            Operation = (Command c, IOutput i) => {
                var linkedWebManager = new LinkedWebManager(c, i);
                // Arg1 is the new linked web directory and Arg2 the original one, in the order of
                // the usage <linkedwebdirectory> <originalwebdirectory>.
                linkedWebManager.CreateLinkedWeb(c.Arg1, c.Arg2);
            };
            ShortCommand = "clw";
            LongCommand = "createlinkedweb";
            Description = "Creates a copy of web by creating links to all folders and files except the indiv folder and the files app.config and web.config.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}clw <linkedwebdirectory> <originalwebdirectory>"
            };
        }
    }
}
