/*
 * Chooses the package packer for a command. The Blazor target framework gets a
 * BlazorPackagePacker, and every other value falls back to the WebForms packer. Both packers are
 * built from the same command and output.
 */
using GalmeZo.Common;

namespace GalmeZo.Packaging
{
    public class PackagePackerFactory
    {
        public static IPackagePacker GetPacker(Command command, IOutput output)
        {
            if (command == null)
                throw new System.ArgumentNullException(nameof(command));
            if (output == null)
                throw new System.ArgumentNullException(nameof(output));

            switch (command.TargetFramework)
            {
                case TargetFramework.Blazor:
                    return new BlazorPackagePacker(command, output);
                default:
                    return new WebFormsPackagePacker(command, output);
            }
        }
    }
}
