/*
 * Defines the "tdt" / "todatetime" option. It stores the raw parameter text from
 * CommandLineParser.GetOptionParameter in InputToDateTime.
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class ToDateTimeOption : CommandLineOption
    {
        public ToDateTimeOption()
        {
            Option = (command, args, option) =>
            {
                // No ISO 8601 parsing happens here; the text is stored as given.
                command.InputToDateTime = CommandLineParser.GetOptionParameter(args, option);
            };

            ShortCommand = "tdt";
            LongCommand = "todatetime";

            Description = "Datetime for filtering of an end of a periode. The datetime should be formatted like defined in ISO 8601.";
            Usages = new string[] { "-tdt 2020-12-23T18:21:14", "-todatetime 2020-12-23T18:21:14" };
        }
    }
}
