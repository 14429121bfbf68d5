/*
 * Defines the "mmd"/"maintenancemode" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into MaintenanceMode.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class MaintenanceModeOption : CommandLineOption
    {
        public MaintenanceModeOption()
        {
            // The mode is stored as text; this lambda does not check it against the listed modes
            // or apply the GoOnlineOnSuccess default.
            Option = (c, a, co) => c.MaintenanceMode = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "mmd";
            LongCommand = "maintenancemode";
            Description = "Valid modes are: KeepOffline, GoAlwaysOnline, GoOnlineOnSuccess. GoOnlineOnSuccess is the default configuration.";
            Usages = new String[] {
                $"-mmd <mode>",
            };
        }
    }
}
