/*
 * Defines the "cwd"/"cleanupworkingdirectory" flag, whose lambda stores the result of
 * CommandLineParser.ExistsOption in CleanupWorkingDirectory.
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class CleanupWorkingDirectoryOption : CommandLineOption
    {
        public CleanupWorkingDirectoryOption()
        {
            // Only the flag is recorded; this class deletes no files itself.
            Option = (c, a, co) => c.CleanupWorkingDirectory = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "cwd";
            LongCommand = "cleanupworkingdirectory";
            Description = "Cleanup working directory before operation is executed. All files except indiv directory and the app.config files will be deleted.";
            // The usage text hardcodes "-" instead of CommandLineParser.OptionPrefix.
            Usages = new string[] {
                "-cwd",
            };
        }
    }
}
