/*
 * Defines the "mdbsch"/"mapdbschemas" option, which stores the parameter read by
 * CommandLineParser.GetOptionParameter in InputMapDBSchemas.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class MapDBSchemasOption : CommandLineOption
    {
        public MapDBSchemasOption()
        {
            // The "existing:new" pairs, separated by semicolons, stay one string; nothing here
            // splits them into a mapping.
            Option = (c, a, co) => c.InputMapDBSchemas = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "mdbsch";
            LongCommand = "mapdbschemas";
            Description = "Maps existings db schemas to new names.";
            Usages = new String[] {
                $"-mapdbschemas <existing schema>:<new schema>;<existing schema 2>:<new schema 2>",
            };
        }
    }
}
