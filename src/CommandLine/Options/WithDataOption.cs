/*
 * Defines the "wd" / "withdata" option. It stores the parameter as one string in WithData; the
 * "<Type>;<PackageId>" pair is not split here.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class WithDataOption : CommandLineOption
    {
        public WithDataOption()
        {
            Option = (command, args, option) =>
            {
                command.WithData = CommandLineParser.GetOptionParameter(args, option);
            };

            ShortCommand = "wd";
            LongCommand = "withdata";

            Description = "Installs the specified data.";
            Usages = new string[] { "-wd <Type>;<PackageId>" };
        }
    }
}
