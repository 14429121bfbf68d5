/*
 * Checks database rules by calling the library classes directly instead of running the program.
 * The migration order comes from DBDependencyManager, which turns a list of package updates into
 * package entries; the executor's non-public script-collecting method then reads those entries
 * back through reflection. Conflict detection is given hand-built DBPackage lists, and each
 * embedded SQL template is formatted with sample arguments and parsed. The connection string
 * helpers are compared against expected strings. The migration and template cases reuse
 * DatabaseJobTests' working directory and its ParseErrors helper, so the package folders under
 * that directory decide which scripts appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GalmeZo.Common;
using GalmeZo.Database;
using GalmeZo.Database.Common;
using GalmeZo.Database.Dependency;
using GalmeZo.Database.Package;
using GalmeZo.Output;
using GalmeZo.Repository.Common;
using Xunit;

namespace GalmeZo.Tests.Database
{
    /// <summary>
    /// Rules the server jobs rest on, checked without a server: the order of migration scripts,
    /// the conflicts between database packages, the SQL templates and the connection strings.
    /// </summary>
    public class DatabaseRuleTests
    {
        /// <summary>
        /// Only the working directory is set on the Command; every other member keeps its default.
        /// </summary>
        private static Command CreateCommand(string strWorkingDirectory)
        {
            return new Command { InputWorkingDirectory = strWorkingDirectory };
        }

        /// <summary>
        /// OldVersion is the version already in the database, and only scripts above it are
        /// migrated. The third theory case has Base at 2.0.0 and Core at 1.1.0, and expects no
        /// scripts at all.
        /// </summary>
        private static PackageDifference Update(string strId, string strOldVersion)
        {
            return new PackageDifference { Id = strId, Action = MigrationAction.Update, OldVersion = new PackageVersion(strOldVersion) };
        }

        /// <summary>
        /// Versions above the database version are migrated; a package runs after the versions it
        /// references, an older version of a package runs before a newer major of a package it
        /// references, and the scripts of a version run in logical file-name order (2_ before 10_).
        /// </summary>
        [Theory]
        [InlineData("1.0.0", "1.0.0", "Demo.Base/Migration/2.0.0/1_Setting.sql|Demo.Core/Migration/1.1.0/2_AddName.sql|Demo.Core/Migration/1.1.0/10_FillName.sql")]
        [InlineData("0.9", "0.9", "Demo.Base/Migration/1.0.0/1_Setting.sql|Demo.Core/Migration/1.0.0/1_Customer.sql|Demo.Base/Migration/2.0.0/1_Setting.sql|Demo.Core/Migration/1.1.0/2_AddName.sql|Demo.Core/Migration/1.1.0/10_FillName.sql")]
        [InlineData("2.0.0", "1.1.0", "")]
        public void MigrationScripts_RunInDependencyAndLogicalFileNameOrder(string strBaseVersion, string strCoreVersion, string strExpected)
        {
            var command = CreateCommand(DatabaseJobTests.WorkingDirectory);
            var output = new StandardOutput(command);
            // Core comes first in the list, so a result that starts with Base shows that the order
            // comes from the dependencies and not from the input order.
            var differences = new List<PackageDifference> { Update("Demo.Core", strCoreVersion), Update("Demo.Base", strBaseVersion) };

            ICollection<DBPackageEntry> packages = new DBDependencyManager(command, output).GetDBPackages(differences, false);

            // The executor collects the scripts of the sorted packages as the migration runs them.
            var executor = new ScriptExecutor(command, output);
            // The method is non-public, so it is looked up by name. If it is renamed, GetMethod
            // returns null and the Invoke call fails with a NullReferenceException.
            var scripts = (List<Tuple<string, DBPackageEntry>>)typeof(ScriptExecutor)
                .GetMethod("GetMigrationscriptFiles", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(executor, new object[] { packages });
            // Script paths come back absolute. Stripping this prefix and turning separators into
            // slashes gives the same expected strings on every platform.
            string strDatabaseDirectory = Path.Combine(DatabaseJobTests.WorkingDirectory, "Database") + Path.DirectorySeparatorChar;
            // In case one, Base at 1.0.0 migrates only 2.0.0 and Core at 1.0.0 migrates only
            // 1.1.0, with Base first. In case two, both start at 0.9, and Core 1.0.0 runs before
            // Base 2.0.0, a newer major of the package it references.
            Assert.Equal(strExpected, string.Join("|", scripts.Select(s => s.Item1.Replace(strDatabaseDirectory, string.Empty).Replace(Path.DirectorySeparatorChar, '/'))));
        }

        /// <summary>
        /// Each dependency is written as "Id Version" with one space. A string without a space
        /// makes Split(' ')[1] throw IndexOutOfRangeException.
        /// </summary>
        private static DBPackage Package(string strId, string strVersion, params string[] dependencies)
        {
            return new DBPackage
            {
                Id = strId,
                Version = strVersion,
                Dependencies = dependencies.Select(d => new DBDependency { Id = d.Split(' ')[0], Version = d.Split(' ')[1] }).ToArray()
            };
        }

        /// <summary>
        /// Each case pairs a package set with text its error message must contain, or with null
        /// where no conflict may be reported.
        /// </summary>
        public static IEnumerable<object[]> ConflictCases()
        {
            // A newer A paired with a newer B is a consistent upgrade, so nothing is thrown.
            yield return new object[] { new[] { Package("A", "1.0.0", "B 1.0.0"), Package("A", "1.1.0", "B 2.0.0"), Package("B", "1.0.0"), Package("B", "2.0.0") }, null };
            // The older version needs a newer major of B than the next version does.
            yield return new object[] { new[] { Package("A", "1.0.0", "B 2.0.0"), Package("A", "1.1.0", "B 1.0.0"), Package("B", "1.0.0"), Package("B", "2.0.0") }, "doesn't have valid references" };
            // A directly references B 1.0.0, but reaches B 2.0.0 through C.
            yield return new object[] { new[] { Package("A", "1.0.0", "B 1.0.0", "C 1.0.0"), Package("C", "1.0.0", "B 2.0.0"), Package("B", "1.0.0"), Package("B", "2.0.0") }, "but indirectly references" };
            // A and B reference each other.
            yield return new object[] { new[] { Package("A", "1.0.0", "B 1.0.0"), Package("B", "1.0.0", "A 1.0.0") }, "contain a cycle" };
            // The expected message shows that 1.0 and 1.0.0 count as the same version of A.
            yield return new object[] { new[] { Package("A", "1.0"), Package("A", "1.0.0") }, "more than once" };
        }

        [Theory]
        [MemberData(nameof(ConflictCases))]
        public void DetectConflicts_ThrowsOnConflictingDependencyFiles(DBPackage[] packages, string strExpected)
        {
            var command = CreateCommand(Path.GetTempPath());
            var repository = new DBPackageRepository(command, null);

            // Record.Exception returns null when nothing is thrown, so one branch covers each
            // outcome.
            Exception exception = Record.Exception(() => DBPackageDependencyConflictDetector.DetectConflicts(packages.ToList(), repository, null));

            if (strExpected == null)
            {
                Assert.Null(exception);
            }
            else
            {
                // When an expected conflict goes undetected, exception?.Message is null and
                // Assert.Contains fails, rather than a NullReferenceException being thrown.
                Assert.Contains(strExpected, exception?.Message);
            }
        }

        /// <summary>
        /// Each template formatted with arguments of the form its caller passes: nothing left to
        /// fill, and the result is valid T-SQL.
        /// </summary>
        [Theory]
        [InlineData("CreateDatabase", "Demo", @"C:\Data", @"C:\Log", "1")]
        [InlineData("CreateDatabase", "Demo", "", "", "0")]
        [InlineData("CreateAzureDatabase", "Demo", "", "", "0")]
        [InlineData("DropDatabase", "Demo")]
        [InlineData("Kill", "Demo")]
        [InlineData("AzureBeforeRestore", "Demo")]
        [InlineData("CreateApplicationPoolLogin", "DemoPool")]
        [InlineData("GetDatabaseSize", "Demo")]
        [InlineData("Backup", "Demo", @"DISK = 'C:\Bak\a.bak', DISK = 'C:\Bak\b.bak'", ", COMPRESSION")]
        [InlineData("AzureBackup", "Demo", "URL = N'https://a.blob.core.windows.net/c/d_1.bak', URL = N'https://a.blob.core.windows.net/c/d_2.bak'", "")]
        [InlineData("Restore", "Demo", @"DISK = ''C:\Bak\a.bak'', DISK = ''C:\Bak\b.bak''", "1", @"D:\Data", @"L:\Log", @"N:\Next")]
        [InlineData("AzureRestore", "Demo", "URL = N'https://a.blob.core.windows.net/c/d.bak'", "0", "", "", "")]
        [InlineData("StatementsBeginScript")]
        [InlineData("StatementsEndScript")]
        public void ScriptTemplates_FilledByTheirCallers_AreValidTSql(string strTemplate, params string[] args)
        {
            // The resource name is the template's namespace, then the template name, then .sql.
            string strScript = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate." + strTemplate + ".sql");
            // Templates used without arguments are checked as stored, because string.Format would
            // read any brace in them as format syntax.
            if (args.Length > 0)
            {
                // Arguments fill {0}, {1} and so on in order. The Restore case passes its disk
                // list with the single quotes already doubled.
                strScript = string.Format(strScript, args);
            }

            // For formatted templates, string.Format has already thrown if an index ran past the
            // last argument. For argument-free templates, this check is what proves no placeholder
            // is left.
            Assert.DoesNotMatch(new Regex(@"\{\d+\}"), strScript);
            Assert.Empty(DatabaseJobTests.ParseErrors(strScript));
        }

        [Theory]
        [InlineData("Server=srv;Database=Demo-1;Command Timeout=60", "Demo-1", "Server=srv;Database=master;Command Timeout=60", "Server=srv;Database=Demo-1;Encrypt=False", 60)]
        [InlineData("Data Source=srv;Initial Catalog=Demo;Encrypt=True;Flags=A,B", "Demo", "Data Source=srv;Initial Catalog=master;Encrypt=True;Flags=A,B", "Data Source=srv;Initial Catalog=Demo;Encrypt=True", 0)]
        [InlineData("Server=srv;Trusted_Connection=yes;", "", "Server=srv;Trusted_Connection=yes;", "Server=srv;Trusted_Connection=yes;Encrypt=False", 0)]
        [InlineData("Server=srv;Database=Demo.Test", "Demo.Test", "Server=srv;Database=master", "Server=srv;Database=Demo.Test;Encrypt=False", 0)]
        public void ConnectionString_GivesDatabaseMasterStandardFormAndTimeout(string strInput, string strDatabase, string strMaster, string strStandard, int nCommandTimeout)
        {
            // Case three has no database keyword, so the name is empty and the master form below
            // returns the input unchanged, trailing semicolon included.
            Assert.Equal(strDatabase, ConnectionStringProvider.GetDatabaseName(strInput));
            // Only the database value is swapped for master; other keys are kept, including
            // Command Timeout and the comma inside Flags.
            Assert.Equal(strMaster, ConnectionStringProvider.ConvertToMasterConnectionString(strInput));
            // The standard form drops Command Timeout and Flags. It adds Encrypt=False when no
            // Encrypt key is given and keeps Encrypt=True when it is.
            Assert.Equal(strStandard, ConnectionStringProvider.ConvertToStandardConnectionString(strInput));
            // Without a Command Timeout key the default timeout is 0.
            Assert.Equal(nCommandTimeout, ConnectionStringProvider.GetDefaultCommandTimeout(strInput));
        }

        [Fact]
        public void ObfuscatedConnectionString_MasksPasswordWithSymbolsWhole()
        {
            // A ten-character password containing $ and ! becomes exactly five asterisks, so the
            // mask reveals neither its characters nor its length.
            Assert.Equal("Server=srv;User ID=sa;Password=*****;Encrypt=False", ConnectionStringProvider.GetObfuscatedConnectionString("Server=srv;User ID=sa;Password=Pa$$w0rd!x;Encrypt=False"));
        }
    }
}
