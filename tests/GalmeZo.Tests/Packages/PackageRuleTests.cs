/*
 * Calls PackageVersion and PackageExtractor.GetFullPath directly, without running the program. The
 * version tests check ordering, equality, hashing, null handling, parsing and the debug and dev
 * suffixes. The extractor test checks how each content area of a package maps into the working
 * directory.
 */
using System.IO;
using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using Xunit;

namespace GalmeZo.Tests.Packages
{
    public class PackageRuleTests
    {
        /// <summary>
        /// Each row gives the sign of a compared with b, and every operator plus Equals and
        /// GetHashCode must agree with it.
        /// </summary>
        [Theory]
        [InlineData("1.0", "1.0.0.0", 0)]
        [InlineData("1.2.0.0", "1.10.0.0", -1)]
        [InlineData("2.0.0-beta", "2.0.0", -1)]
        [InlineData("2.0.0.1", "2.0.0", 1)]
        public void PackageVersion_ComparesByValue(string a, string b, int expected)
        {
            var va = new PackageVersion(a);
            var vb = new PackageVersion(b);

            Assert.Equal(expected == 0, va == vb);
            Assert.Equal(expected != 0, va != vb);
            Assert.Equal(expected > 0, va > vb);
            Assert.Equal(expected >= 0, va >= vb);
            Assert.Equal(expected < 0, va < vb);
            Assert.Equal(expected == 0, va.Equals(vb) && va.GetHashCode() == vb.GetHashCode());
        }

        [Theory]
        [InlineData("1.2.0.0-d", true, "1.2.0.0")]
        [InlineData("1.2.0", false, "1.2.0")]
        [InlineData("3.1.0-nightly5", false, "3.1.0")]
        public void PackageVersion_DebugAndNonDevParts(string version, bool debug, string nonDev)
        {
            var packageVersion = new PackageVersion(version);

            Assert.Equal(debug, packageVersion.DebugVersion);
            Assert.Equal(nonDev, packageVersion.ToNonDevString());
        }

        [Fact]
        public void PackageVersion_NullAndInvalid()
        {
            PackageVersion none = null;
            // == and != accept null on either side without throwing.
            Assert.True(none == null);
            Assert.True(new PackageVersion("1.0") != null);
            // TryParse returns false and a null result for text that is no version.
            Assert.False(PackageVersion.TryParse("Begin", out var invalid));
            Assert.Null(invalid);
            Assert.True(PackageVersion.TryParse("1.2.3.4", out var valid));
            Assert.Equal(4, valid.Version.Revision);
        }

        [Theory]
        [InlineData("WebContent/bin/A.dll", false, "bin/A.dll")]
        [InlineData("WebContent\\bin\\A.dll", true, "Web/bin/A.dll")]
        [InlineData("DbContent/P/Data/Base/x.xml", false, "Database/P/Data/Base/x.xml")]
        [InlineData("DbContent/P/SQL/a.sql", true, "Web/Database/P/SQL/a.sql")]
        [InlineData("DevContent/Test/bin/T.dll", true, "Test/bin/T.dll")]
        [InlineData("P.nuspec", false, "P.nuspec")]
        public void PackageExtractor_MapsContentAreas(string packagePath, bool development, string expected)
        {
            string workingDirectory = Path.Combine(Path.GetTempPath(), "wd");
            var command = new Command { InputWorkingDirectory = workingDirectory, IsDevelopement = development };

            // The expected paths use '/' and are converted to the platform separator before
            // comparing.
            Assert.Equal(Path.Combine(workingDirectory, expected.Replace('/', Path.DirectorySeparatorChar)), PackageExtractor.GetFullPath(command, packagePath));
        }
    }
}
