/*
 * Stores the first value after -azci or -azureclientid in AzureClientId as a raw string. It is
 * null when the flag is absent or no value follows.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class AzureClientIdOption : CommandLineOption
    {
        public AzureClientIdOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.AzureClientId = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "azci";
            LongCommand = "azureclientid";
            Description = "Defines the client id for accessing azure resources.";
            Usages = new[] { "-azci <client-id>" };
        }
    }
}
