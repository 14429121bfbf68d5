/*
 * Value option: the first argument after -cudt or -crtupddate goes into InputCrtUpdDate as an
 * unparsed string. No date parsing or validation happens here, and the property is null when the
 * flag or its value is missing.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class CrtUpdDateOption : CommandLineOption
    {
        public CrtUpdDateOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.InputCrtUpdDate = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "cudt";
            LongCommand = "crtupddate";
            Description = "Custom CrtDat/UpdDat date for data import during CreateDB. Time-of-day always uses the current time to prevent constraint violations. The date should be formatted like defined in ISO 8601 (default: current date).";
            Usages = new[] { "-cudt 2026-01-15", "-crtupddate 2026-01-15" };
        }
    }
}
