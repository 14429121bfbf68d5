using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that removes the links of a linked web, and the web's folder when it is
    /// empty then.
    /// </summary>
    public class RemoveLinkedWebOperation : CommandLineOperation
    {
        public RemoveLinkedWebOperation()
        {
            Operation = (Command c, IOutput i) => {
                var linkedWebManager = new LinkedWebManager(c, i);
                // Arg1 is the linked web directory; real folders and files in it are left alone.
                linkedWebManager.RemoveLinkedWeb(c.Arg1);
            };
            ShortCommand = "rlw";
            LongCommand = "removelinkedweb";
            Description = "Removes a linked web: deletes its links to folders and files and then the folder, if it is empty.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}rlw <linkedwebdirectory>"
            };
        }
    }
}
