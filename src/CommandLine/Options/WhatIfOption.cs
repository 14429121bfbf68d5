/*
 * Defines the "wf" / "whatif" switch. Its handler sets WhatIf on the command to the result of
 * CommandLineParser.ExistsOption for this option.
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class WhatIfOption : CommandLineOption
    {
        public WhatIfOption()
        {
            Option = (command, args, option) =>
            {
                command.WhatIf = CommandLineParser.ExistsOption(args, option);
            };

            ShortCommand = "wf";
            LongCommand = "whatif";

            Description = "Runs the command without changes.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}wf" };
        }
    }
}
