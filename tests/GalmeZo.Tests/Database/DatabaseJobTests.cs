/*
 * Runs the -cdbv and -gpcs operations through ProgramRun.Main against the fixed working directory
 * Data/Database/wd beside the test assembly, and checks the T-SQL they write with the ScriptDom
 * parser. The constructor creates a temp output folder and Dispose deletes it. Because xUnit makes
 * one instance per test, each test writes into a fresh folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace GalmeZo.Tests.Database
{
    /// <summary>
    /// The database jobs that run without a server (-cdbv, -gpcs), run through Program.Main on
    /// Data/Database/wd: packages Demo.Base 2.0.0 and Demo.Core 1.1.0 with models, sql objects and
    /// two migration versions each.
    /// </summary>
    [Collection("Program")]
    public class DatabaseJobTests : IDisposable
    {
        internal static readonly string WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "Data", "Database", "wd");

        /// <summary>
        /// The GUID in the name keeps the output folders of separate instances apart.
        /// </summary>
        private readonly string _strOutputDirectory = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.Database." + Guid.NewGuid().ToString("N"));

        public DatabaseJobTests()
        {
            Directory.CreateDirectory(_strOutputDirectory);
        }

        public void Dispose()
        {
            Directory.Delete(_strOutputDirectory, true);
        }

        internal static IList<ParseError> ParseErrors(string strScript)
        {
            // The parsed fragment is thrown away, and only the error list is returned, which is
            // empty when the script parses.
            new TSql160Parser(true).Parse(new StringReader(strScript), out IList<ParseError> errors);
            return errors;
        }

        private static int Run(out string strOutput, params string[] args)
        {
            int result;
            (result, strOutput) = ProgramRun.Main(args);
            return result;
        }

        [Fact]
        public void CreateDBVersionScript_WritesParsableVersionScriptOfInstalledPackages()
        {
            // The 'sub' folder does not exist, so -cdbv has to create the target directory. -gpcs,
            // by contrast, rejects a missing one, as the theory below shows.
            string strFile = Path.Combine(_strOutputDirectory, "sub", "versions.sql");
            Assert.Equal(0, Run(out string output, "-cdbv", strFile, "-w", WorkingDirectory));

            string script = File.ReadAllText(strFile);
            Assert.Empty(ParseErrors(script));
            Assert.Contains("CREATE TABLE [dbo].[adnVersion](", script);
            // Each installed package gets a row with its id and version, taken from the working
            // directory.
            Assert.Contains("VALUES ('Demo.Base', '2.0.0', SYSDATETIME()", script);
            Assert.Contains("VALUES ('Demo.Core', '1.1.0', SYSDATETIME()", script);
            Assert.Contains("WHERE [PackageId] NOT IN('Demo.Base','Demo.Core') AND [DelDat] = '99991231'", script);
        }

        [Fact]
        public void GeneratePackageCleanupScript_DropsObjectsTablesAndVersionOfThePackage()
        {
            string strFile = Path.Combine(_strOutputDirectory, "cleanup.sql");
            // The package id comes before the target file, and only Demo.Core's objects are to be
            // dropped.
            Assert.Equal(0, Run(out string output, "-gpcs", "Demo.Core", strFile, "-w", WorkingDirectory));

            string script = File.ReadAllText(strFile);
            Assert.Empty(ParseErrors(script));
            // Views before procedures, foreign keys before tables, the history table included,
            // nothing of Demo.Base.
            Assert.True(script.IndexOf("DROP VIEW [dbo].[vCustomer]") < script.IndexOf("DROP PROCEDURE [dbo].[usp_Demo]"));
            // The first DROP CONSTRAINT must come before the drop of tCountry, so that the table
            // is no longer referenced when it is dropped.
            Assert.True(script.IndexOf("DROP CONSTRAINT") < script.IndexOf("DROP TABLE [dbo].[tCountry]"));
            Assert.Contains("DROP TABLE [dbo].[tCountryHst]", script);
            Assert.Contains("DROP TABLE [dbo].[tCustomer]", script);
            Assert.DoesNotContain("tSetting", script);
            Assert.Contains("DECLARE @PackageId varchar(255) = N'Demo.Core'", script);
        }

        [Theory]
        [InlineData("", "No package id defined.")]
        [InlineData("missing/cleanup.sql", "does not exist.")]
        public void GeneratePackageCleanupScript_RejectsMissingIdOrTargetDirectory(string strTarget, string strExpected)
        {
            // An empty target selects the arguments without a package id. The other case names a
            // file inside a folder that does not exist.
            var args = strTarget.Length == 0
                ? new[] { "-gpcs", "-w", WorkingDirectory }
                : new[] { "-gpcs", "Demo.Core", Path.Combine(_strOutputDirectory, strTarget), "-w", WorkingDirectory };
            // Both cases must fail, and each must print its own message.
            Assert.NotEqual(0, Run(out string output, args));
            Assert.Contains(strExpected, output);
        }
    }
}
