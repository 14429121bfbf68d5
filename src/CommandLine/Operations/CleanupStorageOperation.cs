/*
 * Defines the "clst" / "cleanupstorage" operation. Its delegate creates a StorageManager and
 * passes c.Arg1 as the storage directory. The optional -dlst list of temporary directories appears
 * only in the usage text.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class CleanupStorageOperation : CommandLineOperation
    {
        public CleanupStorageOperation() : base()
        {
            Operation = (c, o) =>
            {
                var sto = new StorageManager(c, o);
                // Only c.Arg1 is read, so a second argument is not used by this delegate.
                sto.CleanupStorage(c.Arg1);
            };

            ShortCommand = "clst";
            LongCommand = "cleanupstorage";
            Description = "Clean up the storage from an environment. "
                 + "Additionally some temporary directories can be specified with the directory list option. Those directories will be created or cleaned up.";
            TotalActions = 2;
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <sourcedirectory>",
                $"{CommandLineParser.CommandPrefix}{LongCommand} <sourcedirectory> -dlst <Temporary directories>" };
        }
    }
}
