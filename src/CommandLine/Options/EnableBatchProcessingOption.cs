/*
 * Flag option: EnableBatchProcessing becomes true when -ebp or -enablebatchprocessing appears in
 * any letter case, otherwise false, since Parse runs this delegate on every call.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class EnableBatchProcessingOption : CommandLineOption
    {
        public EnableBatchProcessingOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.EnableBatchProcessing = CommandLineParser.ExistsOption(a, co);
            };

            ShortCommand = "ebp";
            LongCommand = "enablebatchprocessing";
            Description = "Enables the batch processing. Batch processing is used for deploying data to a database.";
            Usages = new[] { "-ebp" };
        }
    }
}
