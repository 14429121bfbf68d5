using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Lists the data templates of the installed packages (and of the manifest folders in development).
    /// </summary>
    public class ListTemplatesOperation : CommandLineOperation
    {
        public ListTemplatesOperation()
        {
            Operation = (c, o) =>
            {
                var templateManager = new TemplateManager(c, o);
                templateManager.ListTemplates();
            };

            ShortCommand = "ltpl";
            LongCommand = "listtemplates";
            Description = "Lists the data templates of all installed packages.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand}" };
        }
    }
}
