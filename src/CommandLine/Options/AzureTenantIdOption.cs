/*
 * Copies the first value after -azti or -azuretenantid into AzureTenantId as an unchecked string.
 * A missing flag or value leaves the property null after Parse.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class AzureTenantIdOption : CommandLineOption
    {
        public AzureTenantIdOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.AzureTenantId = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "azti";
            LongCommand = "azuretenantid";
            Description = "Defines the tenant id for accessing azure resources.";
            Usages = new[] { "-azti <tenant-id>" };
        }
    }
}
