/*
 * Parses the first value after -tfw or -targetframework into the TargetFramework enum. It falls
 * back to WebForms when the flag or value is missing or does not parse.
 */
using System;
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class TargetFrameworkOption : CommandLineOption
    {
        public TargetFrameworkOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                var targetFramework = CommandLineParser.GetOptionParameter(a, co);
                // This TryParse overload is case-sensitive, so a name in the wrong letter case
                // counts as unparsable, and a null input simply fails.
                c.TargetFramework = Enum.TryParse(targetFramework, out TargetFramework parsedTargetFramework) ? parsedTargetFramework : TargetFramework.WebForms;
            };

            ShortCommand = "tfw";
            LongCommand = "targetframework";
            Description = "TargetFramework of the Application (WebForms or Blazor). Default=WebForms";
            Usages = new[] { "-tfw <Framework>" };
        }
    }
}
