/*
 * Registers "cic"/"createindivconfig", whose action creates a WebManager and calls
 * CreateIndivConfig with an optional key-value list and comment.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateIndivConfigOperation : CommandLineOperation
    {
        public CreateIndivConfigOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // Arg1 holds pairs in the form "<Key>=<Value>;<Key>=<Value>" and Arg2 the comment;
                // both are optional, since the first usage passes neither.
                webManager.CreateIndivConfig(c.Arg1, c.Arg2);
            };
            ShortCommand = "cic";
            LongCommand = "createindivconfig";
            Description = "Creates the 'Indiv.config' file in the 'Indiv' folder. Optionally a comment for the generated file can be specified.";
            Usages = new string[]
            {
                "-createindivconfig",
                "-createindivconfig <Key>=<Value>;<Key>=<Value>",
                "-createindivconfig <Key>=<Value>;<Key>=<Value> <comment>",
            };
        }
    }
}
