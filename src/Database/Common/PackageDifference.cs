/*
 * Describes one package's migration change, meaning its action plus old and new versions, and
 * renders it for display.
 */
using GalmeZo.Common;
using GalmeZo.Dependency.Common;

namespace GalmeZo.Database.Common
{
    public class PackageDifference
    {
        public string Id { get; set; }

        public PackageEntry PackageEntry { get; set; }

        public PackageVersion OldVersion { get; set; }

        public PackageVersion NewVersion { get; set; }

        public MigrationAction Action { get; set; }

        public override string ToString()
        {
            // Only the version that matters for the action is shown. None and Uninstall show the
            // old version and Install shows the new one. Any other action shows both, so Id "Core"
            // with action A going from 1.0 to 2.0 gives "Core (A: 1.0 -> 2.0)".
            switch(Action)
            {
                case MigrationAction.None:
                    return $"{Id} (No action: {OldVersion})";
                case MigrationAction.Install:
                    return $"{Id} ({Action}: {NewVersion})";
                case MigrationAction.Uninstall:
                    return $"{Id} ({Action}: {OldVersion})";
                default:
                    return $"{Id} ({Action}: {OldVersion} -> {NewVersion})";
            }
        }
    }
}
