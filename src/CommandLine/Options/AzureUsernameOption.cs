using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class AzureUsernameOption : CommandLineOption
    {
        public AzureUsernameOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.AzureUsername = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "azusr";
            LongCommand = "azureusername";
            Description = "Defines the azure username for accessing azure resources.";
            Usages = new[] { "-azusr <username>" };
        }
    }
}
