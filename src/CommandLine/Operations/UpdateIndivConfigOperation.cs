using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that writes Indiv.config into the Indiv folder with at least one entry.
    /// </summary>
    public class UpdateIndivConfigOperation : CommandLineOperation
    {
        public UpdateIndivConfigOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // Arg1 holds the Key=Value pairs separated by semicolons (at least one); Arg2 is an
                // optional comment for the generated file.
                webManager.UpdateIndivConfig(c.Arg1, c.Arg2);
            };
            ShortCommand = "uic";
            LongCommand = "updateindivconfig";
            Description = "Writes the 'Indiv.config' file in the 'Indiv' folder with the given entries (at least one). Optionally a comment for the generated file can be specified.";
            Usages = new string[]
            {
                "-updateindivconfig <Key>=<Value>;<Key>=<Value>",
                "-updateindivconfig <Key>=<Value>;<Key>=<Value> <comment>",
            };
        }
    }
}
