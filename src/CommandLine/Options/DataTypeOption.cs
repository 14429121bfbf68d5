/*
 * Defines the "dt"/"datatype" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into DataType.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class DataTypeOption : CommandLineOption
    {
        public DataTypeOption()
        {
            // The type name is stored as an unchecked string; no filtering happens here.
            Option = (c, a, co) => c.DataType = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "dt";
            LongCommand = "datatype";
            Description = "Filters and apply the behaviour of the specified type.";
            Usages = new String[] {
                "-dt <Type>",
            };
        }
    }
}
