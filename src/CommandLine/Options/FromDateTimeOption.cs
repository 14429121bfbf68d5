/*
 * Defines the "fdt"/"fromdatetime" option, which stores the parameter read by
 * CommandLineParser.GetOptionParameter in InputFromDateTime.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class FromDateTimeOption : CommandLineOption
    {
        public FromDateTimeOption()
        {
            // The date text is stored unparsed; this lambda does not check the ISO 8601 form or
            // the relation to ToDateTime.
            Option = (c, a, co) => c.InputFromDateTime = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "fdt";
            LongCommand = "fromdatetime";
            Description = "Datetime for filtering of a start of a periode. If the option ToDateTime is not set, then is act like a reference date time. The datetime should be formatted like defined in ISO 8601.";
            // Both the short and the long command forms are listed.
            Usages = new String[] {
                "-fdt 2020-12-23T18:21:14",
                "-fromdatetime 2020-12-23T18:21:14",
            };
        }
    }
}
