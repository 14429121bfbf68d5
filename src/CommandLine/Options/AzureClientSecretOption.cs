using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class AzureClientSecretOption : CommandLineOption
    {
        public AzureClientSecretOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.AzureClientSecret = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "azcs";
            LongCommand = "azureclientsecret";
            Description = "Defines the secret for accessing azure resources.";
            Usages = new[] { "-azcs <secret>" };
        }
    }
}
