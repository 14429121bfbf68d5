/*
 * Defines the "crtmd"/"createmetadata" flag, whose lambda sets CreateMetadataFile from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class CreateMetadataFileOption : CommandLineOption
    {
        public CreateMetadataFileOption()
        {
            // Only the flag is recorded; this class does not read environment.json or write
            // metadata.json.
            Option = (c, a, co) => c.CreateMetadataFile = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "crtmd";
            LongCommand = "createmetadata";
            Description = "Creates based on the data in the environment.json a metadata.json file.";
            Usages = new String[] {
                $"-{LongCommand}",
            };
        }
    }
}
