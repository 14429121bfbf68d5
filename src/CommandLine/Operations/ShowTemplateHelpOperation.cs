using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Shows the caption, type, file pattern, parameters and sets of one template file.
    /// </summary>
    public class ShowTemplateHelpOperation : CommandLineOperation
    {
        public ShowTemplateHelpOperation()
        {
            Operation = (c, o) =>
            {
                var templateManager = new TemplateManager(c, o);
                // Arg1 is the template file.
                templateManager.ShowTemplateHelp(c.Arg1);
            };

            ShortCommand = "stpl";
            LongCommand = "showtemplatehelp";
            Description = "Shows the parameters and sets of the specified template file.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <template file>" };
        }
    }
}
