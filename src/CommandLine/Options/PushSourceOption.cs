using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    /// <summary>
    /// Switch that takes the repository URI for pushing or deleting packages.
    /// </summary>
    public class PushSourceOption : CommandLineOption
    {
        public PushSourceOption()
        {
            // When absent, the default comes from GalmeZo.config in the user directory. This
            // option stores only the given value.
            Option = (c, a, co) => c.PushRepository = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "ps";
            LongCommand = "pushsource";
            Description = "Repository to use for pushing or deleting packages. Default is specified in GalmeZo.config in user directory.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}ps <URI>",
            };
        }
    }
}
