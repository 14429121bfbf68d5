/*
 * Registers "rst"/"restorestorage", whose action creates a StorageManager and restores storage
 * from a source directory to a destination.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class RestoreStorageOperation : CommandLineOperation
    {
        public RestoreStorageOperation()
        {
            Operation = (Command c, IOutput i) => {
                var storageManager = new StorageManager(c, i);
                // Arg1 is the source and Arg2 the destination; the -dlst list of temporary
                // directories is not a call argument and travels in c.
                storageManager.RestoreStorage(c.Arg1, c.Arg2);
            };
            ShortCommand = "rst";
            LongCommand = "restorestorage";
            Description = "Restores the storage from an environment version to the storage directory of the environment. Additionally some temporary directories can be specified with the directory list option. Those directories will be created or cleaned up.";
            // TotalActions is fixed at 4.
            TotalActions = 4;
            Usages = new string[]
            {
                "-restorestorage <sourcedirectory> <destinationdirectory>",
                "-restorestorage <sourcedirectory> <destinationdirectory> -dlst <Temporary directories>"
            };
        }
    }
}
