/*
 * Runs the offline data file and template jobs end to end through ProgramRun.Main and checks exit
 * codes, console output and the SQL scripts they write. xUnit creates a new instance for each
 * test, so each test gets its own temporary output folder from the constructor, and Dispose
 * removes it. Scripts and edited copies of the fixture files therefore go there and not into the
 * shared Data/DataFile tree; the one test that must write into that tree removes its folder in a
 * finally block. Generated scripts are checked with the T-SQL parser and by the relative position
 * of statements, which is how parents-first inserts and children-first deletes are asserted. Tests
 * in the Program collection do not run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace GalmeZo.Tests.DataFile
{
    /// <summary>
    /// The offline data file and template jobs, run through Program.Main on Data/DataFile: a model
    /// of tCountry and tCustomer (foreign key CountryId), the data file Base/Customers.xml and an
    /// installed state (Installed.xml) that differs from it by one insert, update and delete per table.
    /// </summary>
    [Collection("Program")]
    public class DataFileJobTests : IDisposable
    {
        /// <summary>
        /// The fixture paths resolve against the test assembly's folder, so the Data/DataFile tree
        /// has to be present next to the built tests.
        /// </summary>
        private static readonly string DATA = Path.Combine(AppContext.BaseDirectory, "Data", "DataFile");
        private static readonly string WEB = Path.Combine(DATA, "Web");
        /// <summary>
        /// The data file sits in the Data/Base folder of the Demo.Core database, and the compare
        /// job reports it as "Type: Base".
        /// </summary>
        private static readonly string DATA_FILE = Path.Combine(WEB, "Database", "Demo.Core", "Data", "Base", "Customers.xml");
        private static readonly string INSTALLED = Path.Combine(DATA, "Installed.xml");
        private static readonly string TEMPLATE = Path.Combine(WEB, "Database", "Demo.Core", "Data", "Templates", "CustomerTemplate.xml");

        // The writer closes an empty Data element as <Data />.
        private const string EMPTY_DATA = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Container><Data caption=\"Empty\" /></Container>";

        /// <summary>
        /// A new GUID per instance keeps the folders of separate tests apart.
        /// </summary>
        private readonly string _out = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.DataFile." + Guid.NewGuid().ToString("N"));

        public DataFileJobTests()
        {
            Directory.CreateDirectory(_out);
        }

        public void Dispose()
        {
            // The delete is recursive, so every script and copied file a test wrote goes with the
            // folder.
            Directory.Delete(_out, true);
        }

        private static void AssertParses(string script)
        {
            // Parses with the TSql160 grammar and quoted identifiers on. Any parse error fails the
            // test, so broken quoting or brackets are caught even where the string checks pass.
            new TSql160Parser(true).Parse(new StringReader(script), out IList<ParseError> errors);
            Assert.Empty(errors);
        }

        private static void AssertBefore(string script, string first, string second)
        {
            // Only the first occurrence of each text counts. If the second text is missing,
            // IndexOf gives -1 and the order check fails too, so both texts must be present.
            int nFirst = script.IndexOf(first, StringComparison.Ordinal);
            Assert.True(nFirst >= 0, "missing: " + first);
            Assert.True(nFirst < script.IndexOf(second, StringComparison.Ordinal), first + " must come before " + second);
        }

        [Fact]
        public void GenerateSqlScript_WritesUpsertsWithParentsFirst()
        {
            string sqlFile = Path.Combine(_out, "full.sql");
            // -gss takes the data file and the output script; -w points at the web folder whose
            // Database tree holds the model.
            var (exitCode, output) = ProgramRun.Main("-gss", DATA_FILE, sqlFile, "-w", WEB);

            Assert.Equal(0, exitCode);
            Assert.Contains(sqlFile, output);
            byte[] bytes = File.ReadAllBytes(sqlFile);
            // tCountry.Name is nvarchar, so the whole script is UTF-8 (with BOM).
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            string script = Encoding.UTF8.GetString(bytes);
            AssertParses(script);
            // Values of nvarchar columns get the N prefix, and a quote inside a value is doubled,
            // as in Initech''s.
            Assert.Contains("INSERT INTO [dbo].[tCountry] ([Id], [Code], [Name]) VALUES (3, 'AT', N'Österreich')", script);
            Assert.Contains("INSERT INTO [dbo].[tCustomer] ([Id], [Name], [CountryId], [Since]) VALUES (3, 'Initech''s', 2, '20210315 10:30:00')", script);
            // Since is KeepChanges: inserted, never updated.
            Assert.Contains("UPDATE [dbo].[tCustomer] SET [Name] = 'ACME', [CountryId] = 1 WHERE [Id] = 1", script);
            // The country 3 insert must come before the customer 2 insert, the parents-first order
            // along the foreign key from tCustomer to tCountry.
            AssertBefore(script, "INSERT INTO [dbo].[tCountry] ([Id], [Code], [Name]) VALUES (3,", "INSERT INTO [dbo].[tCustomer] ([Id], [Name], [CountryId], [Since]) VALUES (2,");
        }

        [Fact]
        public void GenerateSqlScript_ReadsDataElementWithoutParametersOrSets()
        {
            string dataFile = Path.Combine(_out, "Empty.xml");
            // The Data element has only a caption and no Parameter or Set children; the job must
            // still read it and end with exit code 0.
            File.WriteAllText(dataFile, EMPTY_DATA);

            Assert.Equal(0, ProgramRun.Main("-gss", dataFile, Path.Combine(_out, "empty.sql"), "-w", WEB).ExitCode);
        }

        [Fact]
        public void GenerateDataFileDiffSqlScript_DeletesChildrenFirstInsertsParentsFirst()
        {
            string sqlFile = Path.Combine(_out, "diff.sql");
            // -gddss takes the new data file, then the installed data file, then the output
            // script.
            var (exitCode, _) = ProgramRun.Main("-gddss", DATA_FILE, INSTALLED, sqlFile, "-w", WEB);

            Assert.Equal(0, exitCode);
            string script = File.ReadAllText(sqlFile);
            AssertParses(script);
            // Deletes run children first, so the customer row goes before the country row it
            // refers to.
            AssertBefore(script, "DELETE FROM [dbo].[tCustomer] WHERE [Id] = 4", "DELETE FROM [dbo].[tCountry] WHERE [Id] = 4");
            AssertBefore(script, "INSERT INTO [dbo].[tCountry] ([Id], [Code], [Name]) VALUES (3,", "INSERT INTO [dbo].[tCustomer] ([Id], [Name], [CountryId], [Since]) VALUES (2,");
            // The update only applies where the row still holds the installed value.
            Assert.Contains("UPDATE [dbo].[tCountry] SET [Name] = N'Switzerland' WHERE [Id] = 1 AND [Name] = N'Schweiz'", script);
            // Customer 1 differs only in Since, which is KeepChanges.
            Assert.DoesNotContain("WHERE [Id] = 1 AND [Since]", script);
            // Splitting on a keyword gives one more part than it has occurrences. Each of the
            // three statement kinds must therefore appear exactly twice, once per table, matching
            // the one insert, update and delete per table between the two files.
            Assert.Equal(new[] { 2, 2, 2 }, new[] { "DELETE FROM ", "UPDATE ", "INSERT INTO " }.Select(s => script.Split(s).Length - 1));
        }

        [Fact]
        public void CompareDataFile_CountsDifferencesPerSet()
        {
            // -cdd compares two data files and opens no database.
            var (exitCode, output) = ProgramRun.Main("-cdd", DATA_FILE, INSTALLED, "-w", WEB);

            Assert.Equal(0, exitCode);
            Assert.Contains(DATA_FILE + ", Type: Base", output);
            foreach (string table in new[] { "tCustomer", "tCountry" })
            {
                // Line endings are normalised so the block matches on any platform. Each table
                // reports exactly one record of each action.
                Assert.Contains(table + "\n1 Records missing in the database (Action: Insert)\n1 Records more in the database (Action: Delete)\n1 Records different in the database (Action: Update)", output.Replace("\r\n", "\n"));
            }
            // The compared file has no set of its own, so no nameless data block follows.
            Assert.DoesNotContain("\n, Type: ", output.Replace("\r\n", "\n"));
        }

        [Fact]
        public void CompareDataFile_IgnoresDeleteMarkedRecordFoundInOtherFile()
        {
            // As against a database: a record marked delete="true" that the other file holds is ignored, not updated.
            string dataFile = Path.Combine(_out, "Marked.xml");
            // Marks the DE country record (Id 2) of a copy of the installed file, then compares
            // that copy with the unmarked installed file, so the marked record is the only
            // difference. It is ignored rather than reported as an update.
            File.WriteAllText(dataFile, File.ReadAllText(INSTALLED).Replace("<Record><Field name=\"Id\">2</Field><Field name=\"Code\">DE", "<Record delete=\"true\"><Field name=\"Id\">2</Field><Field name=\"Code\">DE"));

            var (exitCode, output) = ProgramRun.Main("-cdd", dataFile, INSTALLED, "-w", WEB);

            Assert.Equal(0, exitCode);
            Assert.Contains("tCountry\nNo Differences", output.Replace("\r\n", "\n"));
        }

        [Fact]
        public void CompareDataFile_ToFileWithoutSets_CountsEveryRecordAsMissing()
        {
            string emptyFile = Path.Combine(_out, "Empty.xml");
            File.WriteAllText(emptyFile, EMPTY_DATA);

            // Compared with a file that has no sets, every tCountry record of the data file counts
            // as missing: three inserts and no extra records.
            var (exitCode, output) = ProgramRun.Main("-cdd", DATA_FILE, emptyFile, "-w", WEB);

            Assert.Equal(0, exitCode);
            Assert.Contains("tCountry\n3 Records missing in the database (Action: Insert)\n0 Records more", output.Replace("\r\n", "\n"));
        }

        [Fact]
        public void GenerateSqlScript_FollowsForeignKeyToFieldWithOtherSqlName()
        {
            // Country's key field is named Key in the model and Id in SQL; the relation refers to Key.
            string web = Path.Combine(_out, "Web");
            // Copies the whole Web tree into the temp folder. On the way, each primary key field
            // named Id becomes Key with the SQL name Id, and RefField follows it to Key. The
            // script must still use the Id columns and keep the parents-first order.
            foreach (string file in Directory.GetFiles(WEB, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(web, Path.GetRelativePath(WEB, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(target, File.ReadAllText(file).Replace("<Field Name=\"Id\" IsPrimaryKey=\"true\"><SQLField DataType", "<Field Name=\"Key\" IsPrimaryKey=\"true\"><SQLField Name=\"Id\" DataType").Replace("RefField=\"Id\"", "RefField=\"Key\""));
            }
            string sqlFile = Path.Combine(_out, "full.sql");
            var (exitCode, _) = ProgramRun.Main("-gss", Path.Combine(web, "Database", "Demo.Core", "Data", "Base", "Customers.xml"), sqlFile, "-w", web);

            Assert.Equal(0, exitCode);
            AssertBefore(File.ReadAllText(sqlFile), "INSERT INTO [dbo].[tCountry] ([Id], [Code], [Name]) VALUES (3,", "INSERT INTO [dbo].[tCustomer] ([Id], [Name], [CountryId], [Since]) VALUES (2,");
        }

        [Fact]
        public void GenerateSqlScript_Development_RelativeDataFileGoesToItsOwnFolder()
        {
            // Two development database folders: DataA holds the model, DataB the data file.
            File.WriteAllText(Path.Combine(_out, "Demo.Core.nuspec"), "<package xmlns=\"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd\"><metadata><id>Demo.Core</id><version>1.0.0</version><authors>t</authors><description>d</description></metadata><files><file src=\"DataA\" target=\"Database\" /><file src=\"DataB\" target=\"Database\" /></files></package>");
            // With -dev and -w _out, the nuspec maps DataA and DataB into Database: DataA holds
            // only the model and DataB only the data file.
            Directory.CreateDirectory(Path.Combine(_out, "Web"));
            // packages.json is copied from the fixture Web folder into _out/Web.
            File.Copy(Path.Combine(WEB, "packages.json"), Path.Combine(_out, "Web", "packages.json"));
            Directory.CreateDirectory(Path.Combine(_out, "DataA", "Data", "Model"));
            foreach (string file in Directory.GetFiles(Path.Combine(WEB, "Database", "Demo.Core", "Data", "Model")))
            {
                File.Copy(file, Path.Combine(_out, "DataA", "Data", "Model", Path.GetFileName(file)));
            }
            string dataFile = Path.Combine(_out, "DataB", "Data", "Base", "Customers.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(dataFile));
            File.Copy(DATA_FILE, dataFile);

            // The data file is passed relative to the current directory, and no output script is
            // given.
            var (exitCode, output) = ProgramRun.Main("-gss", Path.GetRelativePath(System.Environment.CurrentDirectory, dataFile), "-w", _out, "-dev");

            // Passing the output as the message shows the job's own text when the exit code is not
            // 0.
            Assert.True(exitCode == 0, output);
            // The script lands in Migration/[Next] of DataB, the folder that holds the data file,
            // and not in DataA, which holds the model.
            Assert.True(File.Exists(Path.Combine(_out, "DataB", "Migration", "[Next]", "Customers.sql")));
        }

        /// <summary>
        /// {0} data file, {1} output script, {2} template, {3} broken data file, {4} installed data file, {5} data file naming an unknown table.
        /// </summary>
        private string[] Args(string[] args, params string[] options)
        {
            // Each argument is a composite format string whose indexes {0} to {5} stand for
            // fixture paths, so InlineData needs no machine paths; a literal brace would have to
            // be doubled.
            var result = new List<string>();
            foreach (string arg in args)
            {
                result.Add(string.Format(arg, DATA_FILE, Path.Combine(_out, "x.sql"), TEMPLATE, Path.Combine(DATA, "Broken.xml"), INSTALLED, Path.Combine(DATA, "UnknownTable.xml")));
            }
            result.AddRange(options);
            // -w WEB always comes last, after the test's own options.
            result.AddRange(new[] { "-w", WEB });
            return result.ToArray();
        }

        [Fact]
        public void CompareIndivDataFile_RelativePath_FindsStandardFile()
        {
            // The individual tree is created inside the shared fixture folder WEB, where the job
            // looks for the standard file; the finally block removes it so other tests see the
            // tree unchanged.
            string indivFile = Path.Combine(WEB, "Indiv", "Database", "Cust.Indiv", "Data", "Base", "_Demo.Core", "Customers.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(indivFile));
            File.Copy(DATA_FILE, indivFile, true);
            try
            {
                // With its standard file found, the comparison opens the database (none here)
                // instead of printing "No Differences" for each set.
                var (exitCode, output) = ProgramRun.Main("-cmidf", Path.GetRelativePath(Directory.GetCurrentDirectory(), indivFile), "-w", WEB, "-cs", "Server=127.0.0.1,1;Database=Demo;Connect Timeout=1");

                // Port 1 on loopback with a one-second timeout makes the connection fail fast.
                // Exit code 70 with an SQL error shows the job got past finding the standard file
                // and reached the database step.
                Assert.Equal(70, exitCode);
                Assert.Contains("SQL error occurred", output);
            }
            finally
            {
                Directory.Delete(Path.Combine(WEB, "Indiv"), true);
            }
        }

        /// <summary>
        /// Every case passes -wf and a connection string. The jobs only print what they would do,
        /// and the check on x.sql shows that no script is written. In the first case the printed
        /// connection string has Encrypt=False added to what -cs gave.
        /// </summary>
        [Theory]
        [InlineData("Database would be updated with data file '{0}' and with connection 'Server=nohost;Database=Demo;Encrypt=False' (DataType: Standard).", "-df", "{0}", "-dt", "Standard")]
        [InlineData("{1}", "-gdss", "{0}", "{1}")]
        [InlineData("Customers of a country (Demo.Core), CustomerTemplate.xml", "-ltpl")]
        [InlineData("File pattern: Customers/@CountryId.xml", "-stpl", "{2}")]
        [InlineData("Caption: Country id, Name: @CountryId, Allow multiple: False, Default value: 1", "-stpl", "{2}")]
        public void OfflineJob_Prints(string expected, params string[] args)
        {
            var (exitCode, output) = ProgramRun.Main(Args(args, "-wf", "-cs", "Server=nohost;Database=Demo"));

            Assert.Equal(0, exitCode);
            // Only {0} and {1} are filled into the expected text; the template cases contain no
            // placeholders.
            Assert.Contains(string.Format(expected, DATA_FILE, Path.Combine(_out, "x.sql")), output);
            Assert.False(File.Exists(Path.Combine(_out, "x.sql")));
        }

        [Theory]
        [InlineData("Applying type 'System.Int32' for value 'one' in 'tCustomer.Id'", "-gss", "{3}", "{1}")]
        [InlineData("Unknown table 'tCustomers'.", "-cdd", "{5}", "{4}")]
        [InlineData("Data file not found", "-gddss", "{0}", "{0}.missing", "{1}")]
        public void OfflineJob_ReportsMistake(string expected, params string[] args)
        {
            var (exitCode, output) = ProgramRun.Main(Args(args));

            // Mistakes in the input end with exit code 20 and a message prefixed "Error occurred:
            // ".
            Assert.Equal(20, exitCode);
            Assert.Contains("Error occurred: " + expected, output);
        }
    }
}
