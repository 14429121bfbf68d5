/*
 * Tests the command line by running the program through ProgramRun and checking the exit code and
 * the captured output text. The help screens, the splitting and unquoting of arguments, the
 * masking of secret values and the output options (JSON, verbose tracing, timestamps, log files,
 * forced exit code) are each checked. ProgramRun.Main takes an argument array as a shell would
 * pass it. ProgramRun.RunMain takes one command line string and splits it itself. ParserTests skip
 * the program and call CommandLineParser directly, so they see the parsed Command without running
 * any operation.
 */
using System;
using System.IO;
using System.Linq;
using GalmeZo.CommandLine;
using GalmeZo.CommandLine.Options;
using Xunit;

namespace GalmeZo.Tests.CommandLine
{
    /// <summary>
    /// Checks the help screens and the exit codes returned when the command line does not name
    /// exactly one operation or carries an option value the parser rejects.
    /// </summary>
    public class HelpTests
    {
        [Fact]
        public void Help_ListsEveryOperationAndOption()
        {
            // The help lists each short form padded to a fixed column before its long form, so any
            // change to that padding breaks the three Contains checks below.
            var (exitCode, output) = ProgramRun.Main("-h");

            Assert.Equal(0, exitCode);
            Assert.Contains("GalmeZo.exe Version: ", output);
            Assert.Contains("-d            -deploy", output);
            Assert.Contains("-mdb          -migratedb", output);
            Assert.Contains("-pwd          -password", output);
        }

        [Fact]
        public void HelpOfOneOperation_ShowsDescriptionAndUsages()
        {
            // The quotes are taken off the way a shell would (Program.RunMain).
            var (exitCode, output) = ProgramRun.RunMain("-help \"deploy\"");

            Assert.Equal(0, exitCode);
            // A name after -help selects that operation's own page, which has its description and
            // usage lines but no option list.
            Assert.Contains("Operation deploy, Short: d", output);
            Assert.Contains("Usages:", output);
            Assert.DoesNotContain("Options:", output);
        }

        [Theory]
        [InlineData("")]
        [InlineData("-h -cc")]
        [InlineData("-nosuchswitch")]
        public void NoSingleOperation_ShowsHelpAndEndsWith90(string arguments)
        {
            // Splitting with RemoveEmptyEntries turns the empty case into an empty array. No
            // operation, two operations (-h and -cc) and an unknown switch all end with 90 and the
            // general operation list.
            var (exitCode, output) = ProgramRun.Main(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(90, exitCode);
            Assert.Contains("Operations:", output);
        }

        /// <summary>
        /// Each case shows how RunMain splits and unquotes. Two spaces inside quotes survive as one
        /// value, a doubled quote inside quotes becomes one quote, and a backslash before a quote
        /// becomes a plain quote.
        /// </summary>
        [Theory]
        [InlineData("-gs \"No  Such\"", "'No  Such'")]
        [InlineData("-gs   \"Say \"\"Hi\"\"\"", "'Say \"Hi\"'")]
        [InlineData("-gs Odd\\\"", "'Odd\"'")]
        public void RunMain_SplitsOutsideQuotesAndUnescapesQuotes(string arguments, string key)
        {
            var (exitCode, output) = ProgramRun.RunMain(arguments);

            // The key is unknown, so -gs fails with 60, and the message quotes the key exactly as
            // the parser passed it on.
            Assert.Equal(60, exitCode);
            Assert.StartsWith("Unknown setting key " + key + ".", output);
        }

        [Fact]
        public void RejectedOptionValue_IsAnInputError()
        {
            // Maintenance messages are key/value pairs; a repeated key is rejected by the parser.
            var (exitCode, output) = ProgramRun.Main("-h", "-mmsg", "Web_Message", "a", "Web_Message", "b");

            // The rejected pair fails the whole run with 80 and the 'Input error: ' prefix, even
            // though -h alone would succeed.
            Assert.Equal(80, exitCode);
            Assert.StartsWith("Input error: ", output);
        }
    }

    /// <summary>
    /// Tests the parsed Command, the option matching and the pairing of option values, without
    /// running an operation.
    /// </summary>
    public class ParserTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// parser.
        /// </summary>
        private readonly CommandLineParser _parser = new CommandLineParser();

        [Fact]
        public void Arguments_AreTheValuesUpToTheNextSwitch()
        {
            // The values after -i up to -w fill Arg1 to Arg4 in order. The empty string still
            // takes a position, so Arg2 is empty and '1.0' lands in Arg3.
            var command = _parser.Parse(new[] { "-i", "Pkg", "", "1.0", "x", "y", "-w", "dir" });

            Assert.Equal("install", command.Operation.LongCommand);
            Assert.Equal(("Pkg", "", "1.0", "x"), (command.Arg1, command.Arg2, command.Arg3, command.Arg4));
            Assert.Equal("dir", command.InputWorkingDirectory);
        }

        [Theory]
        [InlineData("-J", true)]
        [InlineData("-json", true)]
        [InlineData("-jsonx", false)]
        public void Options_MatchShortOrLongFormIgnoringCase(string argument, bool expected)
        {
            // '-J' matches the short form regardless of case and '-json' matches the long form,
            // but '-jsonx' fails, so matching is by the whole word and not by prefix.
            Assert.Equal(expected, CommandLineParser.ExistsOption(new[] { "-h", argument }, new JSONOption()));
        }

        [Fact]
        public void KeyValuePairs_DropAnOddLastValue()
        {
            // The values after -mmsg are taken two at a time up to the next switch. A/1 and B/2
            // become pairs, and the lone trailing C has no partner, so it is dropped.
            var pairs = CommandLineParser.GetOptionParameterKeyList(new[] { "-mmsg", "A", "1", "B", "2", "C", "-h" }, new MaintenanceMessageOption());

            Assert.Equal(new[] { "A=1", "B=2" }, pairs.Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void Secrets_AreObfuscated()
        {
            // Only the values of -pwd, -cs, -azcs and -azpwd become *****. The switches stay in
            // place, -user keeps its value, and the trailing -w has no value to replace.
            var command = _parser.Parse(new[] { "-h", "-pwd", "p1", "-cs", "Server=x", "-azcs", "s", "-azpwd", "p2", "-user", "u", "-w" });

            Assert.Equal("-h -pwd ***** -cs ***** -azcs ***** -azpwd ***** -user u -w", string.Join(" ", command.ObfuscatedArguments));
        }

        [Fact]
        public void Usages_NameTheirOwnOperationOrOption()
        {
            // Operations and options are both cast to CommandLineBase so they form one sequence.
            // The query collects every usage line whose first word is neither -short nor -long of
            // its own item, so the test passes only when that list is empty.
            var wrong = _parser.Operations.Cast<GalmeZo.CommandLine.Base.CommandLineBase>().Concat(_parser.Options)
                .SelectMany(o => o.Usages.Where(u => !new[] { "-" + o.ShortCommand, "-" + o.LongCommand }.Contains(u.Split(' ')[0])));

            Assert.Empty(wrong);
        }

        [Fact]
        public void SecretOptionWithoutValue_IsKeptAsItIs()
        {
            // A secret switch followed directly by another switch has no value, so nothing is
            // masked and the x after -w stays untouched.
            var command = _parser.Parse(new[] { "-h", "-pwd", "-w", "x" });

            Assert.Equal("-h -pwd -w x", string.Join(" ", command.ObfuscatedArguments));
        }
    }

    /// <summary>
    /// Tests how the output options change what is printed, where it goes, and the exit code.
    /// </summary>
    public class OutputOptionTests
    {
        [Fact]
        public void Json_PrintsJson()
        {
            // -j switches the output to JSON even for the failing lookup, so the text starts with
            // '{' while the exit code is still 60.
            var (exitCode, output) = ProgramRun.Main("-gs", "NoSuchKey", "-j");

            Assert.Equal(60, exitCode);
            Assert.StartsWith("{", output.TrimStart());
        }

        [Fact]
        public void Verbose_TracesTheObfuscatedCommandLineWithTimestamp()
        {
            var (_, output) = ProgramRun.Main("-h", "x", "-vb", "-pwd", "p4ss");
            // The trace for the operation is found by its text, so it does not matter where it
            // sits among the other output lines.
            var trace = output.Split('\n').First(l => l.Contains("Executing operation 'help'"));

            // The pattern requires a date of two, two and four digits, a time of three two-digit
            // groups, then the TRACE level.
            Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d TRACE ", trace);
            Assert.Contains("Arguments: -h x -vb -pwd *****", trace);
            // The password must be absent from the whole output, not just from the argument trace.
            Assert.DoesNotContain("p4ss", output);
        }

        [Fact]
        public void OutputWithoutTimestamp_LeavesOutTheTimestamp()
        {
            var (_, output) = ProgramRun.Main("-h", "x", "-vb", "-owt");

            // With -owt the trace line starts directly with its level.
            Assert.Contains(output.Split('\n'), l => l.StartsWith("TRACE Executing operation 'help'"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LogFile_GetsTheOutput_AndWithLogFileOnlyTheConsoleNothing(bool fileOnly)
        {
            // The log file sits in a new folder named with a GUID, which does not exist yet, so
            // the run has to create the folder for ReadAllText to succeed.
            var logFile = Path.Combine(Path.GetTempPath(), "galmezo-" + Guid.NewGuid().ToString("N"), "run.log");
            var args = new[] { "-h", "deploy", "-log", logFile, "-cs", "Password=secret" };
            var (exitCode, output) = ProgramRun.Main(fileOnly ? args.Append("-lfo").ToArray() : args);

            string log = File.ReadAllText(logFile);
            // The folder is deleted before the assertions, so a failing assertion does not leave
            // it in the temp directory.
            Directory.Delete(Path.GetDirectoryName(logFile), true);
            Assert.Equal(0, exitCode);
            Assert.Contains("INFO Operation deploy, Short: d", log);
            Assert.Contains("-cs *****", log);
            Assert.DoesNotContain("secret", log);
            // With -lfo the help text is missing from the console output, and without it the text
            // appears there as well as in the file.
            Assert.Equal(fileOnly, !output.Contains("Operation deploy, Short: d"));
        }

        [Fact]
        public void LogFileWithVerbose_CountsEachStepOnce()
        {
            using (var feed = new GalmeZo.Tests.Packages.PackageFeed())
            {
                // Test.A 1.0.0.1 needs Test.B, so two packages are checked.
                File.WriteAllText(feed.WebFile("licence.json"), GalmeZo.Tests.Packages.PackageFeed.Licence("Test.A 1.0.0.1"));
                string logFile = Path.Combine(feed.Root, "run.log");
                // The deploy runs with -vb and -log together, so each step could be written twice
                // to the console or to the file.
                var (exitCode, output) = ProgramRun.Main(feed.Args("-d", "-vb", "-log", logFile));

                Assert.Equal(0, exitCode);
                foreach (string text in new[] { output, File.ReadAllText(logFile) })
                {
                    // Each 'Checking package' line carries a counter such as [1/2]. Five
                    // characters from the '[' are taken and sorted, so a repeated step would show
                    // up as an extra entry in either text.
                    var steps = text.Split('\n').Where(l => l.Contains("Checking package '")).Select(l => l.Substring(l.IndexOf('['), 5)).OrderBy(x => x);
                    Assert.Equal(new[] { "[1/2]", "[2/2]" }, steps);
                }
            }
        }

        [Fact]
        public void ForcedExitCode_ReplacesTheResult()
        {
            // -fec 7 replaces the 60 the unknown key would otherwise return.
            Assert.Equal(7, ProgramRun.Main("-gs", "NoSuchKey", "-fec", "7").ExitCode);
        }
    }
}
