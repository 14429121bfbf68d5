/*
 * Registers "cc"/"clearcache"; its action creates a CacheManager over the parsed command and
 * output and calls ClearCache without arguments.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Cache;

namespace GalmeZo.CommandLine.Operations
{
    public class ClearCacheOperation : CommandLineOperation
    {
        public ClearCacheOperation()
        {
            Operation = (Command c, IOutput i) => {
                var cacheManager = new CacheManager(c, i);
                // The only usage takes no value, so none of Command's positional arguments is
                // forwarded.
                cacheManager.ClearCache();
            };
            ShortCommand = "cc";
            LongCommand = "clearcache";
            Description = "Clears the cache of the nuget packages in the users temporary folder.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}clearcache"
            };
        }
    }
}
