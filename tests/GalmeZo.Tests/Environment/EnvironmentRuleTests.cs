/*
 * Checks environment rules mostly by calling the code directly. EnvironmentHelper parses and
 * validates environment JSON, server groups are derived from the result, and LogFile turns log
 * text into entries and a server state. The progress page content and its listener are run against
 * log files written into an EnvironmentTrial's log directory. The storage backup cases still run
 * the program through the trial. The helper that writes server logs, and Dispose, both remove the
 * cached log key so that no stale parse is shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalmeZo.Common;
using GalmeZo.Environment.Common;
using GalmeZo.Environment.HttpListener;
using GalmeZo.Output;
using GalmeZo.Output.Logging;
using Xunit;

namespace GalmeZo.Tests.Environment
{
    /// <summary>
    /// The rules the environment jobs rest on: environment validation, server ordering, log state
    /// parsing and the storage date filters.
    /// </summary>
    [Collection("Program")]
    public class EnvironmentRuleTests : IDisposable
    {
        /// <summary>
        /// A minimal valid master application server and a minimal database server, combined into
        /// the cases below.
        /// </summary>
        private const string Web = "{\"Name\":\"WEB1\",\"Type\":\"Application\",\"Master\":true,\"Hostname\":\"localhost\",\"Path\":\"/srv/web\"}";
        private const string Db = "{\"Name\":\"DB1\",\"Type\":\"Database\",\"ConnectionString\":\"Server=x\"}";

        [Theory]
        [InlineData("\"Servers\":[" + Web + "]", "No task Id specified.")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[]", "No servers specified.")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[" + Web + ",{\"Name\":\"web1\",\"Type\":\"PartnerWeb\",\"Hostname\":\"h\",\"Path\":\"p\"}]", "Duplicate server names specified: web1")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[{\"Name\":\"X\",\"Type\":\"Webfarm\"}]", "There exists server with unknown types: X")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[{\"Name\":\"WEB1\",\"Type\":\"Application\",\"Hostname\":\"h\",\"Path\":\"p\"}," + Db + "]", "No master application server specified.")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[{\"Name\":\"P\",\"Type\":\"PartnerWeb\",\"Master\":true,\"Hostname\":\"h\",\"Path\":\"p\"}," + Db + "]", "Master server 'P' isn't a application server. Current type: 'PartnerWeb'")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[" + Web + ",{\"Name\":\"W2\",\"Type\":\"Application\",\"Master\":true,\"Hostname\":\"h\",\"Path\":\"p\"}," + Db + "]", "Several application servers are marked as master server. Only one master application server is allowed.")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[{\"Name\":\"S\",\"Type\":\"SharedApplication\",\"Path\":\"p\"}]", "There exists web server without hostname: S")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[{\"Name\":\"S\",\"Type\":\"sharedapplication\",\"Hostname\":\"h\"}]", "There exists web server without path: S")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[" + Web + ",{\"Name\":\"DB1\",\"Type\":\"Database\"}]", "There exists database server without connectionstring: DB1")]
        [InlineData("\"TaskId\":\"t\",\"Servers\":[" + Web + "," + Db + ",{\"Name\":\"Files\",\"Type\":\"Storage\"}]", null)]
        public void Validate_NamesTheFirstBrokenRule(string members, string expectedMessage)
        {
            // GetEnvironment only parses; Validate throws on the first rule broken, and its
            // message must match exactly.
            var environment = EnvironmentHelper.GetEnvironment("{" + members + "}", new Command());

            // Names clash regardless of case (WEB1 and web1), types are read regardless of case
            // (sharedapplication is accepted), and a Storage server needs neither hostname nor
            // path.
            var exception = Record.Exception(() => EnvironmentHelper.Validate(environment));

            // A null expectation means no exception, and exception?.Message is then null as well.
            Assert.Equal(expectedMessage, exception?.Message);
        }

        [Fact]
        public void AnalyzeServerGroups_GroupsWebServersAsApplication_BySortNr_InAscendingOrder()
        {
            var environment = EnvironmentHelper.GetEnvironment("{\"TaskId\":\"t\",\"Servers\":[" +
                "{\"Name\":\"S\",\"Type\":\"SharedApplication\",\"SortNr\":2}," +
                "{\"Name\":\"DB2\",\"Type\":\"Database\",\"SortNr\":2}," +
                "{\"Name\":\"W\",\"Type\":\"Application\",\"SortNr\":1}," +
                "{\"Name\":\"P\",\"Type\":\"PartnerWeb\",\"SortNr\":2}," +
                "{\"Name\":\"DB1\",\"Type\":\"Database\",\"SortNr\":1}]}", new Command());

            var groups = environment.AnalyzeServerGroups()
                .Select(g => $"{g.SortNr} {g.Type}: {string.Join(",", g.Servers.Select(s => s.Name))}");

            // SharedApplication and PartnerWeb fall into the Application group. Groups come in
            // ascending SortNr, with the Application group before the Database group within each
            // SortNr here, and servers keep their input order within a group (S before P).
            Assert.Equal(new[] { "1 Application: W", "1 Database: DB1", "2 Application: S,P", "2 Database: DB2" }, groups);
        }

        [Theory]
        [InlineData("", ServerState.Waiting)]
        [InlineData("01.01.2026 12:00:00 TRACE [ACTION  1/11] Executing operation 'deploy'...\r\n01.01.2026 12:00:01  INFO [2/5] Copying...\r\n", ServerState.Running)]
        [InlineData("01.01.2026 12:00:00 ERROR [ACTION 1/3] Copy failed\r\n01.01.2026 12:00:01  INFO [ACTION 2/3] Going on\r\n", ServerState.RunningWithErrors)]
        [InlineData("01.01.2026 12:00:00 ERROR Copy failed\r\n01.01.2026 12:00:01 TRACE [ACTION 3/3] Operation 'deploy' succeeded.\r\n", ServerState.Success)]
        [InlineData("01.01.2026 12:00:00 TRACE Queued.\r\n01.01.2026 12:00:01 ERROR [ACTION 1/1] Operation 'restoredb' failed: first line\r\nsecond line\r\n", ServerState.Failed)]
        [InlineData("01.01.2026 12:00:00 TRACE [ACTION 3/3] Operation 'deploy' succeeded.\r\n01.01.2026 12:00:01 TRACE Executing operation 'createindivconfig'...\r\n", ServerState.Running)]
        public void ServerState_IsTakenFromTheLastEntry(string content, ServerState expected)
        {
            // Case two: the INFO [2/5] line has no ACTION tag, so the last action, 1/11, is
            // unfinished and the state is Running. Case four: a success last clears an earlier
            // ERROR. Case five: the continuation line without a timestamp does not become the last
            // entry, so the state is Failed. Case six: an operation started after a success sets
            // the state back to Running.
            Assert.Equal(expected, LogFile.ParseContent("server.log", content).ServerState);
        }

        [Fact]
        public void ParseContent_ReadsWarningsBack_AsTheyAreWrittenAndReImported()
        {
            // WARN and INFO are padded with a leading space to match the five-letter levels.
            var written = LogFile.ParseContent("a.log", "01.01.2026 12:00:00  WARN [ACTION 1/2] Licence file not found.\r\n01.01.2026 12:00:01  INFO [ACTION 2/2] Done.\r\n");
            // Entries are written back with ToString and parsed again, so the written form must
            // read back the same way.
            var reImported = LogFile.ParseContent("b.log", string.Join("\r\n", written.Entries.Select(e => e.ToString())));

            Assert.Equal(new[] { OutputLevel.Warning, OutputLevel.Info }, reImported.Entries.Select(e => e.Level));
            Assert.Equal("Licence file not found.", reImported.Entries[0].Message);
            // The ACTION progress survives the round trip and is still found by its type.
            Assert.Equal(ProgressType.Action, reImported.GetLastEntryByProgressType(ProgressType.Action).Progress.Type);
        }

        [Theory]
        [InlineData(null, null, "docs/2020.txt,docs/2023.txt,docs/now.txt")]
        [InlineData("2021-01-01", null, "docs/2023.txt,docs/now.txt")]
        [InlineData(null, "2022-12-31", "docs/2020.txt")]
        [InlineData("2020-01-01T10:00:00", "2023-06-01T10:00:00", "docs/2020.txt,docs/2023.txt")]
        [InlineData("2024-01-01", "2022-01-01", "")]
        public void BackupStorage_TakesTheFilesWrittenBetweenFromAndTo_WithoutTheListedDirectories(string from, string to, string expected)
        {
            using var trial = new EnvironmentTrial();
            // Four files with fixed write times: two older docs files, one written now, and one
            // old file under Temp, which -dlst keeps out of every case.
            Write(Path.Combine(trial.Storage, "docs", "2020.txt"), new DateTime(2020, 1, 1, 10, 0, 0));
            Write(Path.Combine(trial.Storage, "docs", "2023.txt"), new DateTime(2023, 6, 1, 10, 0, 0));
            Write(Path.Combine(trial.Storage, "docs", "now.txt"), DateTime.Now);
            Write(Path.Combine(trial.Storage, "Temp", "2020.txt"), new DateTime(2020, 1, 1, 10, 0, 0));
            var backup = trial.In("backup");
            // -fdt and -tdt are added only when the case gives them, either as a date alone or as
            // a date with a time.
            var args = new[] { "-bst", trial.Storage, backup, "-dlst", Path.Combine(trial.Storage, "Temp") }
                .Concat(from == null ? Array.Empty<string>() : new[] { "-fdt", from })
                .Concat(to == null ? Array.Empty<string>() : new[] { "-tdt", to }).ToArray();

            // Bounds are inclusive: the case whose bounds equal the write times of the two older
            // docs files takes both. A from later than the to takes nothing.
            Assert.Equal(0, trial.Run(args).ExitCode);

            // When no file qualifies the backup folder may not exist, and that case is then
            // compared as an empty list.
            var files = Directory.Exists(backup) ? Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(backup, f)).OrderBy(f => f) : Enumerable.Empty<string>();
            Assert.Equal(expected, string.Join(",", files));
        }

        [Fact]
        public void BackupStorage_LeavesOutOnlyFilesUnderTheListedDirectory_GivenRelative()
        {
            using var trial = new EnvironmentTrial();
            File.WriteAllText(Path.Combine(trial.Storage, "Temp", "t.txt"), "t");
            File.WriteAllText(Path.Combine(trial.Storage, "Temp2.txt"), "kept");
            var backup = trial.In("backup");
            // Temp is given relative to the current directory. Only files under Temp are left out,
            // while Temp2.txt, which merely shares the prefix, is kept.
            var temp = Path.GetRelativePath(System.Environment.CurrentDirectory, Path.Combine(trial.Storage, "Temp"));

            Assert.Equal(0, trial.Run("-bst", trial.Storage, backup, "-dlst", temp).ExitCode);

            Assert.Equal(new[] { "Temp2.txt" }, Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(backup, f)));
        }

        [Fact]
        public void ProgressPage_DrawsAnActionAtZero_ZeroWide()
        {
            using var trial = new EnvironmentTrial();
            // At step 0 of 11 the bar width must still be written as a number, so no empty
            // "width:%" may appear.
            WriteServerLog(trial, "WEB1", "01.01.2026 12:00:00 TRACE [ACTION  0/11] Executing operation 'deploy'...\r\n");
            var content = new ProgressContent(new Command { InputWorkingDirectory = trial.Controller },
                EnvironmentHelper.GetEnvironment(trial.Environment("Application Update"), new Command()), null, new Uri("http://localhost/p/"), null);

            var servers = content.GetServersContent();

            Assert.Contains("0/11", servers);
            Assert.DoesNotContain("width:%", servers);
        }

        [Fact]
        public async Task ProgressPage_ServesTheLogOfAServerWithAPlusInItsName_FromItsLink()
        {
            using var trial = new EnvironmentTrial();
            // A plus in the server name must survive the link, because in a query string a literal
            // plus decodes to a space.
            WriteServerLog(trial, "WEB+1", "01.01.2026 12:00:01 TRACE [ACTION 1/1] Operation 'deploy' succeeded.\r\n");
            var command = new Command { InputWorkingDirectory = trial.Controller };
            var environment = EnvironmentHelper.GetEnvironment(trial.Environment("Application Update").Replace("\"Name\":\"WEB1\"", "\"Name\":\"WEB+1\""), command);
            // Port 0 makes the system pick a free port. The listener is stopped before the
            // progress listener binds that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/p/";
            port.Stop();

            // Start returns while the listener keeps serving, so the finally block must stop it
            // even when an assertion fails.
            ProgressHttpListener.Start(command, new StandardOutput(command), environment, null, url, "http://localhost/home");
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // The link is taken from the page rather than built here, so the page's own
                // encoding of the name is what gets tested.
                var link = Regex.Match(await client.GetStringAsync(url + "Servers"), "href=\"/p/(Serverlog[^\"]*)\"").Groups[1].Value;

                Assert.Contains("Operation 'deploy' succeeded.", await client.GetStringAsync(url + link));
            }
            finally
            {
                ProgressHttpListener.Stop();
            }
        }

        /// <summary>
        /// The progress page keeps the parsed logs for a second under one key for the whole
        /// process; dropped so that no other test reads these servers' logs.
        /// </summary>
        public void Dispose() => MemoryCache.Default.Remove("LogFiles");

        /// <summary>
        /// A server log of the task's controller log, with the parsed logs the page keeps dropped.
        /// </summary>
        private static void WriteServerLog(EnvironmentTrial trial, string server, string content)
        {
            // An empty controller log is written alongside, because server logs are found by its
            // name with _ and the server appended.
            Directory.CreateDirectory(trial.Logs);
            var log = Path.Combine(trial.Logs, $"GalmeZo_2026-01-01-120000_{EnvironmentTrial.TaskId}");
            File.WriteAllText(log + ".log", string.Empty);
            File.WriteAllText(log + "_" + server + ".log", content);
            // Dropping the cached logs makes the page parse these files rather than logs cached in
            // the last second.
            MemoryCache.Default.Remove("LogFiles");
        }

        private static void Write(string file, DateTime lastWrite)
        {
            // Creates the folder first, since File.WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, Path.GetFileName(file));
            // The write time is set after the content, because writing the file would otherwise
            // reset it to now.
            File.SetLastWriteTime(file, lastWrite);
        }
    }
}
