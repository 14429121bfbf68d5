/*
 * Value option: the first argument after -bpid or -backupindivdirectory becomes
 * BackupIndivDirectory, or null when absent. The path is stored exactly as given, and one starting
 * with '-' would be read as the next flag.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class BackupIndivDirectoryOption : CommandLineOption
    {
        public BackupIndivDirectoryOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.BackupIndivDirectory = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "bpid";
            LongCommand = "backupindivdirectory";
            Description = "Relative or absolute path where the complete indiv directory will be copied during the deployment. The existing target directory will be deleted, if it exists.";
            Usages = new[] { "-" + ShortCommand + " <backup directory>" };
        }
    }
}
