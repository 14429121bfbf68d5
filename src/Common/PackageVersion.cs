using System;
using NuGet.Versioning;

namespace GalmeZo.Common
{
    /// <summary>
    /// Version of a package as a value: a 2 to 4 part number with an optional "-suffix" (pre-release
    /// or development part, "-d" for a debug build). Two versions are equal when they compare equal,
    /// e.g. "1.0" and "1.0.0.0".
    /// </summary>
    public class PackageVersion : IComparable<PackageVersion>, IEquatable<PackageVersion>
    {
        private const string DEBUG_SUFFIX = "-d";

        private readonly NuGetVersion _version;

        private readonly string _text;

        public PackageVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentNullException(nameof(version));
            }

            _text = version.Trim();
            _version = NuGetVersion.Parse(_text);
        }

        public PackageVersion(Version version)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            _text = version.ToString();
            _version = new NuGetVersion(version);
        }

        private PackageVersion(string text, NuGetVersion version)
        {
            _text = text;
            _version = version;
        }

        /// <summary>
        /// The numeric part.
        /// </summary>
        public Version Version
        {
            get { return _version.Version; }
        }

        /// <summary>
        /// A debug build is published with the suffix "-d".
        /// </summary>
        public bool DebugVersion
        {
            get { return _text.EndsWith(DEBUG_SUFFIX, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The version text without its "-suffix", e.g. "1.2.0.0-beta-d" gives "1.2.0.0".
        /// </summary>
        public string ToNonDevString()
        {
            int index = _text.IndexOf('-');
            string text = index < 0 ? _text : _text.Substring(0, index);
            int metadata = text.IndexOf('+');
            return metadata < 0 ? text : text.Substring(0, metadata);
        }

        public static bool TryParse(string value, out PackageVersion version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            NuGetVersion nuGetVersion;
            if (!NuGetVersion.TryParse(value.Trim(), out nuGetVersion))
            {
                return false;
            }

            version = new PackageVersion(value.Trim(), nuGetVersion);
            return true;
        }

        public int CompareTo(PackageVersion other)
        {
            if (ReferenceEquals(other, null))
            {
                return 1;
            }

            return VersionComparer.Default.Compare(_version, other._version);
        }

        public bool Equals(PackageVersion other)
        {
            return !ReferenceEquals(other, null) && CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PackageVersion);
        }

        public override int GetHashCode()
        {
            return VersionComparer.Default.GetHashCode(_version);
        }

        public override string ToString()
        {
            return _text;
        }

        public static bool operator ==(PackageVersion a, PackageVersion b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null);
            }

            return a.Equals(b);
        }

        public static bool operator !=(PackageVersion a, PackageVersion b)
        {
            return !(a == b);
        }

        public static bool operator >(PackageVersion a, PackageVersion b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <(PackageVersion a, PackageVersion b)
        {
            return Compare(a, b) < 0;
        }

        public static bool operator >=(PackageVersion a, PackageVersion b)
        {
            return Compare(a, b) >= 0;
        }

        public static bool operator <=(PackageVersion a, PackageVersion b)
        {
            return Compare(a, b) <= 0;
        }

        private static int Compare(PackageVersion a, PackageVersion b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null) ? 0 : -1;
            }

            return a.CompareTo(b);
        }
    }
}
