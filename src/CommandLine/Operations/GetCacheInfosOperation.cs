/*
 * Registers the cache-information command. Its delegate takes no positional arguments. It creates
 * a CacheManager from the parsed command and the output sink and calls GetCacheInfos, so only
 * those two objects can influence the result.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Cache;

    /// <summary>
    /// Represents the GetCacheInfos operation.
    /// </summary>
    public class GetCacheInfosOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GetCacheInfosOperation"/> class.
        /// </summary>
        public GetCacheInfosOperation()
        {
            Operation = (command, output) =>
            {
                var cacheManager = new CacheManager(command, output);
                cacheManager.GetCacheInfos();
            };

            ShortCommand = "gci";
            LongCommand = "getcacheinfos";
            Description = "Returns informations about the cache of the nuget packages in the users temporary folder.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand}",
            };
        }

        #endregion  // Constructor
    }
}
