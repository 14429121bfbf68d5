/*
 * Is a version range that holds exactly one version, with both minimum and maximum inclusive. Its
 * legacy short string is that version's normalized text, or empty when there is no minimum.
 */
using NuGet.Versioning;

namespace GalmeZo.Common
{
    /// <summary>
    /// https://learn.microsoft.com/en-us/nuget/concepts/package-versioning#legacy-dependency-resolution-behavior
    /// </summary>
    public class LegacyVersionRange : VersionRange
    {
        public LegacyVersionRange(NuGetVersion minVersion) : base(minVersion, includeMinVersion: true, minVersion, true) { }

        public override string ToLegacyShortString()
        {
            return MinVersion?.ToNormalizedString() ?? string.Empty;
        }
    }
}
