/*
 * Flag option: Parse sets ApplyDataWithTSQLMerge to true only when -adwtm or
 * -applydatawithtsqlmerge appears in any letter case, and to false on every other parse.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class ApplyDataWithTSQLMergeOption : CommandLineOption
    {
        public ApplyDataWithTSQLMergeOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.ApplyDataWithTSQLMerge = CommandLineParser.ExistsOption(a, co);
            };

            ShortCommand = "adwtm";
            LongCommand = "applydatawithtsqlmerge";
            Description = "Apply Data With T-SQL Merge";
            Usages = new[] { "-adwtm" };
        }
    }
}
