/*
 * Defines the "pwd"/"password" option, which stores the parameter read by
 * CommandLineParser.GetOptionParameter in Password.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class PasswordOption : CommandLineOption
    {
        public PasswordOption()
        {
            // The value is assigned exactly as read; no transformation is applied here.
            Option = (c, a, co) => c.Password = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "pwd";
            LongCommand = "password";
            Description = "Password for accessing the repository.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}password <password>",
            };
        }
    }
}
