/*
 * Defines the "sd" / "storagedirectory" option. Its handler stores the value
 * CommandLineParser.GetOptionParameter returns for it in the command's StorageDirectory, without
 * any path check here.
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class StorageDirectoryOption : CommandLineOption
    {
        public StorageDirectoryOption()
        {
            Option = (command, args, option) =>
            {
                command.StorageDirectory = CommandLineParser.GetOptionParameter(args, option);
            };

            ShortCommand = "sd";
            LongCommand = "storagedirectory";

            Description = "Path to the application storage directory.";
            Usages = new string[] { $"-sd <path>", "-storagedirectory <path>" };
        }
    }
}
