using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class AzurePasswordOption : CommandLineOption
    {
        public AzurePasswordOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.AzurePassword = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "azpwd";
            LongCommand = "azurepassword";
            Description = "Defines the password for the azure username for accessing azure resources.";
            Usages = new[] { "-azpwd <password>" };
        }
    }
}
