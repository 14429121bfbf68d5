/*
 * Defines the "mmsg"/"maintenancemessage" option, which stores the result of
 * CommandLineParser.GetOptionParameterKeyList in MaintenanceMessages.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class MaintenanceMessageOption : CommandLineOption
    {
        public MaintenanceMessageOption()
        {
            // Unlike the single-value options, this lambda reads a key list, which matches the
            // usage of alternating keys and messages.
            Option = (c, a, co) => c.MaintenanceMessages = CommandLineParser.GetOptionParameterKeyList(a, co);
            ShortCommand = "mmsg";
            LongCommand = "maintenancemessage";
            Description = "Takes a list of key-value pairs in the key format <ServerType>_Message where the value is formatted as HTML";
            Usages = new String[] {
                $"-mmsg <key> <message> <key2> <message2>",
            };
        }
    }
}
