/*
 * Registers the pack command. Unlike the sibling operations, it does not construct a manager
 * directly. Its delegate obtains an IPackagePacker from PackagePackerFactory, which receives the
 * command and output, and then packs using the first positional argument.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Packaging;

    /// <summary>
    /// Represents the Pack operation.
    /// </summary>
    public class PackOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PackOperation"/> class.
        /// </summary>
        public PackOperation()
        {
            Operation = (command, output) =>
            {
                var packer = GetPackagePacker(command, output);
                // Arg1 may be a package id, a manifest file or absent, and the chosen packer
                // receives it unchanged.
                packer.Pack(command.Arg1);
            };

            ShortCommand = "p";
            LongCommand = "pack";
            Description = "Pack a package.";
            Usages = new[]
            {
                $"{Prefix}pack <PackageId>",
                $"{Prefix}pack",
                $"{Prefix}pack <Manifestfile>"
            };
        }

        #endregion  // Constructor

        #region Methodes

        /// <summary>
        /// Returns whatever packer PackagePackerFactory.GetPacker selects for this command and
        /// output. The method adds no logic of its own.
        /// </summary>
        private IPackagePacker GetPackagePacker(Command command, IOutput output)
        {
            return PackagePackerFactory.GetPacker(command, output);
        }

        #endregion  // Methodes
    }
}
