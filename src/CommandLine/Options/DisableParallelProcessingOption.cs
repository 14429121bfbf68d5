/*
 * Defines the "dparallel"/"disableparallelprocessing" flag, whose lambda writes the result of
 * CommandLineParser.ExistsOption into DisableParallelProcessing.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class DisableParallelProcessingOption : CommandLineOption
    {
        public DisableParallelProcessingOption()
        {
            // The lambda only records the flag; no parallelism is configured or turned off in this
            // class.
            Option = (c, a, co) => c.DisableParallelProcessing = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "dparallel";
            LongCommand = "disableparallelprocessing";
            Description = "Disable the parallel processing. Parallel processing is used for example for deploying packages.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}dparallel",
            };
        }
    }
}
