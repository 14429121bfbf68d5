/*
 * Is a NuGet version that keeps the text it was parsed from: ToNormalizedString returns
 * OriginalVersion whenever one is kept. IsLegacyVersion is true for four-part versions with an
 * optional prerelease suffix, and also when no original text exists.
 */
using System.Text.RegularExpressions;
using NuGet.Versioning;

namespace GalmeZo.Common
{
    /// <summary>
    /// https://learn.microsoft.com/en-us/nuget/concepts/package-versioning#legacy-dependency-resolution-behavior
    /// </summary>
    public class LegacyNuGetVersion : NuGetVersion
    {
        private static readonly Regex LegacyVersionRegex = new Regex(@"^\d+\.\d+\.\d+\.\d+(-[A-Za-z0-9-]+)?$");

        public override bool IsLegacyVersion => OriginalVersion == null || LegacyVersionRegex.IsMatch(OriginalVersion);

        public LegacyNuGetVersion(NuGetVersion version) : base(version) { }

        public LegacyNuGetVersion(string version) : base(version) { }

        public override string ToNormalizedString()
        {
            return OriginalVersion ?? base.ToNormalizedString();
        }
    }
}
