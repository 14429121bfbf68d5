namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Migration;

    /// <summary>
    /// Represents the MigratePackage operation.
    /// </summary>
    public class MigratePackageOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MigratePackageOperation"/> class.
        /// </summary>
        public MigratePackageOperation()
        {
            // Arg1 is the directory holding exactly one legacy solution project (slnproj) and one
            // zip file with its published content.
            Operation = (command, output) =>
            {
                var packageMigrator = new PackageMigrator(command, output);
                packageMigrator.MigratePackage(command.Arg1);
            };

            ShortCommand = "mp";
            LongCommand = "migratepackage";
            Description = "Creates a package (nupkg) from a legacy package: a directory with one solution project (slnproj) file and one zip file of its content.";

            Usages = new[]
            {
                $"{Prefix}{LongCommand} <Directory>",
            };
        }

        #endregion  // Constructor
    }
}
