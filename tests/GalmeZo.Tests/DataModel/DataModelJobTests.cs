/*
 * Runs the data model, SQL object and format type operations through ProgramRun.Main and checks
 * exit codes, printed text and written files. Each test works on its own temporary copy of the
 * test working directory from DataModelTestFiles, held in a using block so generated or edited
 * files are removed afterwards. The tests pass the model or script file path directly. The -w
 * switch points the run at the copy, where the package folders are found. Tests marked with the
 * same xUnit collection do not run in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace GalmeZo.Tests.DataModel
{
    /// <summary>
    /// The offline data model, SQL object and format type jobs, run through Program.Main.
    /// </summary>
    [Collection("Program")]
    public class DataModelJobTests
    {
        /// <summary>
        /// Returns the exit code so a test can assert on it inline, while the captured output comes
        /// back through the out parameter.
        /// </summary>
        private static int Run(out string strOutput, params string[] args)
        {
            int result;
            (result, strOutput) = ProgramRun.Main(args);
            return result;
        }

        [Fact]
        public void GenerateMigrationScript_WritesParsableScriptsForEntityAndHistory()
        {
            using (var files = new DataModelTestFiles())
            {
                // Both runs write into the same [Next] folder. Customer first, then Country, which
                // also produces its history script.
                Assert.Equal(0, Run(out string output, "-gms", files.ModelFile("Customer"), "-w", files.WorkingDirectory));
                Assert.Equal(0, Run(out output, "-gms", files.ModelFile("Country"), "-w", files.WorkingDirectory));

                string folder = Path.Combine(files.PackageDirectory, "Migration", "[Next]");
                // The three names after two runs show that the second run adds to the folder
                // without removing Customer.sql.
                Assert.Equal(new[] { "Country.sql", "CountryHst.sql", "Customer.sql" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray());

                string script = File.ReadAllText(Path.Combine(folder, "Customer.sql"));
                // The whole Customer script must parse as T-SQL with no errors before its contents
                // are checked.
                Assert.Empty(DataModelTestFiles.ParseErrors(script, out TSqlFragment fragment));
                Assert.Contains("CREATE TABLE [dbo].[tCustomer](", script);
                // The foreign key on CountryId must carry the model's rules: no action on delete,
                // cascade on update.
                Assert.Contains("FOREIGN KEY([CountryId]) REFERENCES [dbo].[tCountry]([Id]) ON DELETE NO ACTION ON UPDATE CASCADE", script);
                Assert.Contains("CREATE UNIQUE NONCLUSTERED INDEX [IX1_Customer_Name] ON [dbo].[tCustomer] ([Name])", script);
                // The copy into the migration table keeps the identity values of tCustomer.Id.
                Assert.Contains("EXEC('SET IDENTITY_INSERT [dbo].[tCustomer_MIG] ON; INSERT [dbo].[tCustomer_MIG]", script);
                Assert.Empty(DataModelTestFiles.ParseErrors(File.ReadAllText(Path.Combine(folder, "CountryHst.sql")), out fragment));
            }
        }

        [Theory]
        [InlineData(false, 0, "is valid.")]
        [InlineData(true, 20, "Keyref fails to refer to some key")]
        public void ValidateDataModel_ReportsSchemaErrors(bool bBroken, int nExpected, string strExpected)
        {
            using (var files = new DataModelTestFiles())
            {
                string file = bBroken ? Path.Combine(DataModelTestFiles.DataDirectory, "Broken.xml") : files.ModelFile("Customer");
                Assert.Equal(nExpected, Run(out string output, "-vdm", file));
                Assert.Contains(strExpected, output);
            }
        }

        [Fact]
        public void ValidateDataModel_RejectsBooleanTheReaderIgnores()
        {
            using (var files = new DataModelTestFiles())
            {
                // The reader takes only true/false; IsPrimaryKey="1" would give a table without key.
                string file = files.ModelFile("Customer");
                File.WriteAllText(file, File.ReadAllText(file).Replace("IsPrimaryKey=\"true\"", "IsPrimaryKey=\"1\""));
                // The schema catches the value, so the run ends with 20 and names the attribute.
                Assert.Equal(20, Run(out string output, "-vdm", file));
                Assert.Contains("'IsPrimaryKey' attribute is invalid", output);
            }
        }

        [Fact]
        public void GenerateMigrationScript_ReadsModelFileWithUpperCaseExtension()
        {
            using (var files = new DataModelTestFiles())
            {
                // Read in parallel (the default); on Linux the file pattern must ignore case as the sequential path does.
                string file = Path.ChangeExtension(files.ModelFile("Country"), ".XML");
                // The file is renamed to .XML, and the run must still read it and write
                // Country.sql.
                File.Move(files.ModelFile("Country"), file);
                Assert.Equal(0, Run(out string output, "-gms", file, "-w", files.WorkingDirectory));
                // The output is passed as the assertion message, so a failure shows what the run
                // printed.
                Assert.True(File.Exists(Path.Combine(files.PackageDirectory, "Migration", "[Next]", "Country.sql")), output);
            }
        }

        [Fact]
        public void GetSQLObject_ReadsTypeAndDefinitionFromFile()
        {
            using (var files = new DataModelTestFiles())
            {
                string file = Path.Combine(files.PackageDirectory, "SQL", "StoredProcedures", "usp_CustomerList.sql");
                Assert.Equal(0, Run(out string output, "-gso", file, "-w", files.WorkingDirectory));
                // The name and the object type are both read from the script file.
                Assert.Contains("Name: usp_CustomerList, Type: StoredProcedure", output);
            }
        }

        [Fact]
        public void GenerateMigrationScript_KeepsTheMigrationBlockOfTheScriptItWroteBefore()
        {
            using (var files = new DataModelTestFiles())
            {
                Assert.Equal(0, Run(out string output, "-gms", files.ModelFile("Country"), "-w", files.WorkingDirectory));
                string file = Path.Combine(files.PackageDirectory, "Migration", "[Next]", "Country.sql");
                var encoding = System.Text.Encoding.GetEncoding(1252);
                string script = File.ReadAllText(file, encoding);
                // nStart points just past the opening marker. The slices therefore keep both
                // markers and everything outside them and replace only the text between them.
                int nStart = script.IndexOf("-- <MIGRATION>") + "-- <MIGRATION>".Length;
                // The file is read and written as code page 1252, so the ü survives the round trip
                // and can be found after the second run.
                File.WriteAllText(file, script[..nStart] + "\r\n-- Übernahme\r\n" + script[script.IndexOf("-- </MIGRATION>")..], encoding);

                Assert.Equal(0, Run(out output, "-gms", files.ModelFile("Country"), "-w", files.WorkingDirectory));
                // The second run regenerates the file but must keep the edited block between the
                // markers.
                Assert.Contains("-- Übernahme", File.ReadAllText(file, encoding));
            }
        }

        [Fact]
        public void GenerateMigrationScript_AcceptsRelativeModelFile()
        {
            using (var files = new DataModelTestFiles())
            {
                // The model path is relative to the process's current directory, not to the
                // working directory given with -w.
                Assert.Equal(0, Run(out string output, "-gms", Path.GetRelativePath(System.Environment.CurrentDirectory, files.ModelFile("Customer")), "-w", files.WorkingDirectory));
                Assert.True(File.Exists(Path.Combine(files.PackageDirectory, "Migration", "[Next]", "Customer.sql")));
            }
        }

        [Fact]
        public void GetSQLObject_WithConnection_FindsRelativeFileBeforeConnecting()
        {
            using (var files = new DataModelTestFiles())
            {
                string file = Path.Combine(files.PackageDirectory, "SQL", "StoredProcedures", "usp_CustomerList.sql");
                // Port 1 with a one-second timeout makes the connection fail quickly. The SQL
                // error in the output shows that the relative file was found and the run got as
                // far as connecting.
                Run(out string output, "-gso", Path.GetRelativePath(System.Environment.CurrentDirectory, file), "-w", files.WorkingDirectory, "-cs", "Server=127.0.0.1,1;Database=Demo;Connect Timeout=1");
                Assert.Contains("SQL error occurred", output);
            }
        }

        [Fact]
        public void DeploySQLObjectFile_EmptyFileIsRejectedBeforeConnecting()
        {
            using (var files = new DataModelTestFiles())
            {
                string file = Path.Combine(files.PackageDirectory, "SQL", "StoredProcedures", "usp_Empty.sql");
                File.WriteAllText(file, string.Empty);
                // The script is emptied first. The run must fail with the message about the
                // missing definition rather than a connection error.
                Assert.NotEqual(0, Run(out string output, "-dsf", file, "-cs", "Server=127.0.0.1,1;Database=Demo;Connect Timeout=1"));
                Assert.Contains("doesn't have any definition", output);
            }
        }

        [Fact]
        public void ListADETypes_PrintsTypesWithSQLType()
        {
            // -lat needs no working directory or files, and it prints each type with its SQL type.
            Assert.Equal(0, Run(out string output, "-lat"));
            Assert.Contains("Anzahl: int", output);
        }

        [Fact]
        public void ListFormatTypesAndConverters_ReflectWebCommonLibrary()
        {
            // The GalmeZo.Common.dll built beside the tests is copied into the bin folder of the
            // working copy, where the listings below find it.
            string standIn = Path.Combine(AppContext.BaseDirectory, "StandIns", "GalmeZo.Common", "GalmeZo.Common.dll");
            Assert.True(File.Exists(standIn), "The stand-in GalmeZo.Common.dll is built beside the tests.");
            using (var files = new DataModelTestFiles())
            {
                Directory.CreateDirectory(Path.Combine(files.WorkingDirectory, "bin"));
                File.Copy(standIn, Path.Combine(files.WorkingDirectory, "bin", "GalmeZo.Common.dll"));

                Assert.Equal(0, Run(out string output, "-lft", "-w", files.WorkingDirectory));
                // One format type's entry shows the whole line layout: name, max length, standard
                // format type, .NET type and SQL type.
                Assert.Contains("FormatType: GalmeZo.Common.CustomerName, MaxLength: 100, StdFormatType: GalmeZo.Common.StdText, .NET DataType: System.String, SQL DataType: varchar(100)", output);
                Assert.Contains("SQL DataType: decimal(18,2)", output);
                // A redefined format type is left out.
                Assert.DoesNotContain("CustomerNameOld", output);

                Assert.Equal(0, Run(out output, "-lfc", "-w", files.WorkingDirectory));
                // -lfc lists the converter types found in the same copied assembly.
                Assert.Contains("Type: GalmeZo.Common.TextConverter", output);
            }
        }
    }
}
