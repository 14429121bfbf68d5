/*
 * Applies a container's data through a T-SQL MERGE path, reusing one metadata loader across calls
 * on the same strategy instance, then prints each schema-alignment warning from the container as a
 * step-level warning.
 */
using GalmeZo.Common;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.MetaData;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.DataApply
{
    public class TSQLMergeDataApplyStrategy : IDataApplyStrategy
    {
        private readonly object _loaderLock = new object();
        private DBMetaDataLoader _sharedMetaDataLoader;

        public void ApplyData(Container container, Command command, SqlDataProvider provider, IOutput output, bool isStandardData)
        {
            // Thread-safe lazy initialization of the shared metadata loader
            lock (_loaderLock)
            {
                if (_sharedMetaDataLoader == null)
                {
                    _sharedMetaDataLoader = new DBMetaDataLoader(command, provider);
                }
                // The loader keeps the provider of the call that created it, so each call points
                // it at its own provider while still holding the lock.
                _sharedMetaDataLoader.Provider = provider;
            }

            container.ApplyChangesToDatabaseWithTSQLMerge(command, provider, isStandardData, _sharedMetaDataLoader);

            foreach (string warning in container.ValidateSchemaAlignment())
            {
                output.Print(OutputLevel.Warning, command.Progress[ProgressType.Step], warning);
            }
        }
    }
}
