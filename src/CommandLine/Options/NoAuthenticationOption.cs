/*
 * Flag option setting NoAuthentication from the presence of -nauth or -noauthentication, compared
 * case-insensitively. It is reset to false on every Parse where the flag is missing.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class NoAuthenticationOption : CommandLineOption
    {
        public NoAuthenticationOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.NoAuthentication = CommandLineParser.ExistsOption(a, co);
            };

            ShortCommand = "nauth";
            LongCommand = "noauthentication";
            Description = "Uses no authentication for the package repository.";
            Usages = new[] { PREFIX + LongCommand };
        }
    }
}
