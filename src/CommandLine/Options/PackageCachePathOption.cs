/*
 * Defines the "pcp"/"packagecachepath" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into PackageCachePath.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class PackageCachePathOption : CommandLineOption
    {
        public PackageCachePathOption()
        {
            // The path is stored as given; nothing here checks whether it exists.
            Option = (c, a, co) => c.PackageCachePath = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "pcp";
            LongCommand = "packagecachepath";
            Description = "Sets the path for package cache.";
            Usages = new String[] {
                "-pcp <path>",
            };
        }
    }
}
