/*
 * Drives the individualisation jobs end to end through IndivWeb.Run, which appends -w with the
 * test's own web folder. Each test checks exit codes, printed text and the files left on disk.
 * Acceptance shows up as a .hash file beside the indiv file that holds the SHA-512 of the standard
 * file, so most tests compare those bytes or check that the file is absent. Each test builds and
 * disposes its own IndivWeb. The Program collection keeps these tests from running in parallel
 * with the other classes in that collection.
 */
using System.IO;
using Xunit;

namespace GalmeZo.Tests.Indiv
{
    /// <summary>
    /// The individualisation jobs (-ai, -ais, -uai, -cip, -dip, -dif, -pid) and deploy's uninstall
    /// of an indiv package, run through Program.Main on a web folder with customised files.
    /// </summary>
    [Collection("Program")]
    public class IndivJobTests
    {
        [Fact]
        public void AcceptIndividualisation_WritesHashOfStandardFile()
        {
            using (var web = new IndivWeb())
            {
                // With both files named, the hash is taken from the given standard file, js/a.js.
                Assert.Equal(0, web.Run(out string output, "-ai", "Indiv/js/a.js", "js/a.js"));

                // The hash file is the indiv path plus .hash and holds the raw 64 hash bytes, not
                // text.
                Assert.Equal(IndivWeb.Sha512(web["js/a.js"]), File.ReadAllBytes(web["Indiv/js/a.js.hash"]));
                Assert.Contains("Indiv/js/a.js (File, Indiv): Accepted", output);
                // Only the named file is accepted, so b.css gets no hash.
                Assert.False(File.Exists(web["Indiv/css/b.css.hash"]));
            }
        }

        [Fact]
        public void AcceptIndividualisation_NamesTheFileRelativeToAWebDirectoryGivenWithTrailingSeparator()
        {
            using (var web = new IndivWeb())
            {
                // This calls Main directly so the web folder can end in a separator; the printed
                // name must still be the relative Indiv/js/a.js.
                var result = ProgramRun.Main(new[] { "-ai", "Indiv/js/a.js", "js/a.js", "-w", web.Directory + Path.DirectorySeparatorChar });

                Assert.Equal(0, result.ExitCode);
                Assert.Contains("Indiv/js/a.js (File, Indiv): Accepted", result.Output);
            }
        }

        [Fact]
        public void AcceptIndividualisation_FindsStandardOfDefaultPackageFolderStartingWithIndiv()
        {
            using (var web = new IndivWeb())
            {
                // The standard folder's name itself begins with Indiv, so a lookup that took any
                // Indiv prefix for the indiv directory would miss it.
                web.Write("IndivTheme/t.css", "std t");
                web.Write("Indiv/IndivTheme/t.css", "indiv t");

                // With no standard given, the test expects the counterpart found by dropping only
                // the leading Indiv/ segment, so Indiv/IndivTheme/t.css maps to IndivTheme/t.css.
                Assert.Equal(0, web.Run(out string output, "-ai", "Indiv/IndivTheme/t.css"));

                Assert.Equal(IndivWeb.Sha512(web["IndivTheme/t.css"]), File.ReadAllBytes(web["Indiv/IndivTheme/t.css.hash"]));
            }
        }

        [Fact]
        public void AcceptIndividualisations_AcceptsEveryEntryOfJsonFile()
        {
            using (var web = new IndivWeb())
            {
                // The second entry has no standard file: the standard counterpart css/b.css is taken.
                web.Write("list.json", "[{\"IndivFile\":\"Indiv/js/a.js\",\"StandardFile\":\"js/a.js\"},{\"IndivFile\":\"Indiv/css/b.css\"}]");

                // -j switches to JSON output, which the marker count below relies on.
                Assert.Equal(0, web.Run(out string output, "-ais", web["list.json"], "-j"));

                Assert.Equal(IndivWeb.Sha512(web["css/b.css"]), File.ReadAllBytes(web["Indiv/css/b.css.hash"]));
                Assert.True(File.Exists(web["Indiv/js/a.js.hash"]));
                // Splitting on the marker gives one more piece than there are occurrences, so
                // Length - 1 counts them: two accepted entries.
                Assert.Equal(2, output.Split("\"Accepted\":true").Length - 1);
            }
        }

        [Fact]
        public void UnacceptIndividualisation_DeletesHashFile()
        {
            using (var web = new IndivWeb())
            {
                Assert.Equal(0, web.Run(out string output, "-ai", "Indiv/js/a.js", "js/a.js"));

                // The output variable is reused, so only this second run's text is checked.
                Assert.Equal(0, web.Run(out output, "-uai", "Indiv/js/a.js"));

                Assert.False(File.Exists(web["Indiv/js/a.js.hash"]));
                Assert.Contains("Indiv/js/a.js (File, Indiv): Not accepted", output);
            }
        }

        [Fact]
        public void CreateIndivPackage_CreatesDatabaseDirectoryOfPackageDependingOnIndiv()
        {
            using (var web = new IndivWeb())
            {
                // The JSON gives Dependencies as a range on Indiv from 1.0.0 upward.
                Assert.Equal(0, web.Run(out string output, "-cip", "Billing", "-j"));

                Assert.True(Directory.Exists(web["Indiv/Database/Billing"]));
                Assert.Contains("\"Dependencies\":\"Indiv [1.0.0, )\"", output);
                Assert.Contains("\"Id\":\"Billing\"", output);
            }
        }

        [Fact]
        public void DeleteIndivPackage_DeletesFoldersOfPackage_UnknownIdIsNotFound()
        {
            using (var web = new IndivWeb())
            {
                // Deleting the default package Indiv removes its js and css folders but keeps
                // Indiv.config and the Shop package's Database folder.
                Assert.Equal(0, web.Run(out string output, "-dip", "Indiv"));

                Assert.False(Directory.Exists(web["Indiv/js"]));
                Assert.False(Directory.Exists(web["Indiv/css"]));
                Assert.True(File.Exists(web["Indiv/Indiv.config"]));
                Assert.True(File.Exists(web["Indiv/Database/Shop/SQL/Views/v.sql"]));

                // An unknown package id returns 51, unlike the 20 of the missing-file cases.
                Assert.Equal(51, web.Run(out output, "-dip", "Nope"));
                Assert.Contains("Indiv package 'Nope' not found", output);
            }
        }

        [Fact]
        public void DeleteIndivFile_ByRelativeNameDeletesItInEveryPackage()
        {
            using (var web = new IndivWeb())
            {
                // A second copy in package Shop shows that the relative name is matched in every
                // package.
                web.Write("Indiv/Shop/js/a.js", "shop a");
                Assert.Equal(0, web.Run(out string output, "-ai", "Indiv/js/a.js", "js/a.js"));

                Assert.Equal(0, web.Run(out output, "-dif", "js/a.js"));

                // Both the file and its hash go; the standard js/a.js and unrelated indiv files
                // stay.
                Assert.False(File.Exists(web["Indiv/js/a.js"]));
                Assert.False(File.Exists(web["Indiv/js/a.js.hash"]));
                Assert.False(File.Exists(web["Indiv/Shop/js/a.js"]));
                Assert.True(File.Exists(web["js/a.js"]));
                Assert.True(File.Exists(web["Indiv/css/b.css"]));
            }
        }

        [Fact]
        public void PushIndivDirectory_CopiesIndivDirectoryToTarget()
        {
            using (var web = new IndivWeb())
            {
                // The target is not created beforehand, and the run is still expected to succeed.
                Assert.Equal(0, web.Run(out string output, "-pid", web["pushed"]));

                // The Indiv folder's contents land directly in the target, giving pushed/js/a.js
                // rather than pushed/Indiv/js/a.js.
                Assert.Equal("indiv a", File.ReadAllText(web["pushed/js/a.js"]));
                Assert.True(File.Exists(web["pushed/Database/Shop/SQL/Views/v.sql"]));
            }
        }

        [Fact]
        public void Deploy_UninstallingIndivPackageDeletesItsFolders()
        {
            using (var web = new IndivWeb())
            {
                // The feed is empty and the licence lists no packages, while packages.json lists
                // Shop as an indiv package, so the deploy is expected to remove Shop.
                Directory.CreateDirectory(web["feed"]);
                web.Write("licence.json", "{\"CustomerId\":\"0\",\"Product\":\"Demo\",\"Release\":\"1\",\"Packages\":[]}");
                web.Write("packages.json", "[{\"Id\":\"Shop\",\"Version\":\"1.0\",\"Authors\":[\"me\"],\"Description\":\"Shop\",\"Indiv\":true,\"Dependencies\":[]}]");

                Assert.Equal(0, web.Run(out string output, "-d", "-s", web["feed"], "-pcp", web["cache"]));

                // Only Shop's folders go; files of the default package remain.
                Assert.False(Directory.Exists(web["Indiv/Database/Shop"]));
                Assert.True(File.Exists(web["Indiv/js/a.js"]));
                Assert.Contains("Indiv package 'Shop' deleted.", output);
            }
        }

        /// <summary>
        /// The state of an individualisation: accepted while its hash file exists, standard changed
        /// when the standard's hash differs from the accepted one, identical when both files have
        /// the same content.
        /// </summary>
        [Theory]
        [InlineData(false, "std a", "\"Accepted\":false,\"ChangedStandard\":false,\"Identical\":false")]
        [InlineData(true, "std a", "\"Accepted\":true,\"ChangedStandard\":false,\"Identical\":false")]
        [InlineData(true, "std a changed", "\"Accepted\":true,\"ChangedStandard\":true,\"Identical\":false")]
        [InlineData(true, "indiv a", "\"Accepted\":true,\"ChangedStandard\":true,\"Identical\":true")]
        public void IndividualisationState_FollowsHashAndStandard(bool bAccept, string strStandardAfter, string strExpected)
        {
            using (var web = new IndivWeb())
            {
                // Only the accepting cases write a hash, which is taken of "std a" before the
                // standard is rewritten.
                if (bAccept)
                    Assert.Equal(0, web.Run(out string accepted, "-ai", "Indiv/js/a.js", "js/a.js"));
                // Rewriting the standard after acceptance makes its hash differ. With "indiv a" it
                // also equals the indiv file, so ChangedStandard and Identical are both true.
                web.Write("js/a.js", strStandardAfter);

                // -wf leaves the hash file as it is and prints the current state.
                Assert.Equal(0, web.Run(out string output, "-uai", "Indiv/js/a.js", "-wf", "-j"));

                Assert.Contains(strExpected, output);
            }
        }

        /// <summary>
        /// The third case names an existing file outside Indiv as the indiv file, so it fails on
        /// location, not absence.
        /// </summary>
        [Theory]
        [InlineData("-ai", "Indiv/js/none.js", "js/a.js", "Indiv file '")]
        [InlineData("-ai", "Indiv/js/a.js", "js/none.js", "Standard file '")]
        [InlineData("-ai", "js/a.js", "js/a.js", "is not inside the indiv directory")]
        [InlineData("-ai", "Indiv/Database/Shop/SQL/Views/v.sql", null, "No standard file found for individualisation 'v'.")]
        [InlineData("-uai", "Indiv/js/none.js", null, "Indiv file '")]
        [InlineData("-dif", "js/none.js", null, "Individualisation 'js/none.js' not found")]
        public void Jobs_OnMissingFiles_FailWithoutWriting(string strJob, string strIndivFile, string strStandardFile, string strExpected)
        {
            using (var web = new IndivWeb())
            {
                // A null standard is left out of the arguments rather than passed as an empty one.
                var args = strStandardFile == null ? new[] { strJob, strIndivFile } : new[] { strJob, strIndivFile, strStandardFile };

                Assert.Equal(20, web.Run(out string output, args));

                Assert.Contains(strExpected, output);
                // The search covers the whole web folder recursively, so no hash file may appear
                // anywhere, not only beside the named file.
                Assert.Empty(Directory.GetFiles(web.Directory, "*.hash", SearchOption.AllDirectories));
            }
        }
    }
}
