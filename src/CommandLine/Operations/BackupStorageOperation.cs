/*
 * Defines the "bst" / "backupstorage" operation. Its delegate creates a StorageManager and
 * forwards the source and destination directories. The -fdt filter and the -dlst directory list
 * appear only as options in the usage lines.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class BackupStorageOperation : CommandLineOperation
    {
        public BackupStorageOperation() : base()
        {
            Operation = (c, o) =>
            {
                var sys = new StorageManager(c, o);
                // Both arguments are passed in order, so swapping source and destination on the
                // command line swaps them here too. This delegate does no check of its own.
                sys.BackupStorage(c.Arg1, c.Arg2);
            };

            ShortCommand = "bst";
            LongCommand = "backupstorage";
            Description = "Copies the file of a storage directory to an other directory. "
                 + "Optionally a datetime filter can be applied to ensure no older files will be copied. "
                 + "Additionally some directories can be specified with the directory list option. Those directories will be ignored.";
            TotalActions = 1;
            Usages = new string[] {$"{CommandLineParser.CommandPrefix}{LongCommand} <sourcedirectory> <destinationdirectory>",
                $"{CommandLineParser.CommandPrefix}{LongCommand} <sourcedirectory> <destinationdirectory> -fdt <Filter>",
                $"{CommandLineParser.CommandPrefix}{LongCommand} <sourcedirectory> <destinationdirectory> -fdt <Filter> -dlst <Temporary directories>" };
        }
    }
}
