using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    /// <summary>
    /// Switch that takes the repository URI used for the operation.
    /// </summary>
    public class SourceOption : CommandLineOption
    {
        public SourceOption()
        {
            // When absent, the default comes from GalmeZo.config in the user directory. This
            // stores only an explicit value.
            Option = (c, a, co) => c.Repository = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "s";
            LongCommand = "source";
            Description = "Repository to use for operation. Default is specified in GalmeZo.config in user directory.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}s <URI>",
            };
        }
    }
}
