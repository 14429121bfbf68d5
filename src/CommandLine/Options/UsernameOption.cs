/*
 * Defines the "user" / "username" option. Its handler stores the value
 * CommandLineParser.GetOptionParameter returns for this option in the command's Username,
 * unchecked.
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class UsernameOption : CommandLineOption
    {
        public UsernameOption()
        {
            Option = (command, args, option) =>
            {
                command.Username = CommandLineParser.GetOptionParameter(args, option);
            };

            ShortCommand = "user";
            LongCommand = "username";

            Description = "Username for accessing the repository.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}username <username>" };
        }
    }
}
