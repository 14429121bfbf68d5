/*
 * Defines the "env"/"environments" option, which stores the parameter read by
 * CommandLineParser.GetOptionParameter in InputEnvironments.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class EnvironmentsOption : CommandLineOption
    {
        public EnvironmentsOption()
        {
            // The list is stored as one raw string such as "app;db"; this lambda does not split it
            // on comma or semicolon, check the environment names or apply the 'app;db' default.
            Option = (c, a, co) => c.InputEnvironments = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "env";
            LongCommand = "environments";
            Description = "Supported environments for an operation. Available environments: app, db. Listelements are separated by comma or semicolon. Default: 'app;db'.";
            // Each usage line is built from OptionPrefix and shows both separators as well as the
            // single-environment forms.
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}env app;db",
                $"{CommandLineParser.OptionPrefix}env app,db",
                $"{CommandLineParser.OptionPrefix}env app",
                $"{CommandLineParser.OptionPrefix}env db",
            };
        }
    }
}
