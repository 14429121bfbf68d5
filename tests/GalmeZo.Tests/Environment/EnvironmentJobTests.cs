/*
 * Runs each environment and storage command end to end through EnvironmentTrial.Run, which returns
 * the exit code and console output of one run. Each test then inspects what the job left behind:
 * files in the trial's directories, the per-server logs, or JSON output parsed with
 * System.Text.Json. Every test creates and disposes its own trial. The Program collection keeps
 * these tests from running in parallel with other tests in that collection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace GalmeZo.Tests.Environment
{
    /// <summary>
    /// One test a job of environments, storage, the progress web server and system informations,
    /// run through Program.Main. The servers are localhost; their GalmeZo.exe starts the built
    /// program.
    /// </summary>
    [Collection("Program")]
    public class EnvironmentJobTests
    {
        [Fact]
        public void GetServerInformations_PrintsThisMachine_AndEndsInSqlErrorForAConnectionString()
        {
            using var trial = new EnvironmentTrial();

            // -j selects JSON output, an array of objects that each have a Name and a Value.
            var (exitCode, output) = trial.Run("-gsi", "-j");
            Assert.Equal(0, exitCode);
            // ToDictionary throws on a duplicate Name, so each information must appear only once.
            var informations = JsonDocument.Parse(output).RootElement.EnumerateArray().ToDictionary(e => e.GetProperty("Name").GetString(), e => e.GetProperty("Value").GetString());
            Assert.Equal(System.Environment.MachineName, informations["Machine name"]);
            Assert.Equal(System.Environment.ProcessorCount.ToString(), informations["Processors"]);

            // A connection string to a refused endpoint must make the job report the SQL error,
            // and the test expects exit code 70 with it.
            var sql = trial.Run("-gsi", "-cs", EnvironmentTrial.RefusedConnection);
            Assert.Equal(70, sql.ExitCode);
            Assert.Contains("SQL error occurred", sql.Output);
        }

        [Fact]
        public void GetEnvironmentInformations_AsksEachServer_AndTheDatabaseThroughTheMaster()
        {
            using var trial = new EnvironmentTrial();

            // withDatabase adds the database server DB1, which is reported below.
            var (exitCode, output) = trial.Run("-gei", trial.EnvironmentFile("Application Update", withDatabase: true));

            Assert.Equal(0, exitCode);
            // Carriage returns are removed so that the newline after each server name matches on
            // every platform.
            Assert.Contains("Server: WEB1\n", output.Replace("\r", ""));
            Assert.Contains("Server: SHARED1\n", output.Replace("\r", ""));
            Assert.Contains($"Machine name: {System.Environment.MachineName}", output);
            // DB1 is not asked directly. Its information is requested through the master server
            // WEB1, and that request ends in the SQL error.
            Assert.Matches("Server: DB1\nHost name: 127.0.0.1\nType: Database\nMessage: .*on master server 'WEB1' failed.*SQL error occurred", output.Replace("\r", ""));
        }

        [Fact]
        public void PrepareServer_DeploysGalmeZoExeFromTheFeedIntoTheToolDirectory()
        {
            using var trial = new EnvironmentTrial();
            var tools = trial.In("tools");

            // The tool directory follows -prepsrv, the web path follows -w, the feed follows -s,
            // and a cache directory follows -pcp.
            var (exitCode, output) = trial.Run("-prepsrv", tools, "-w", trial.WebPath("WEB1"), "-s", trial.Feed, "-pcp", trial.In("cache"));

            Assert.Equal(0, exitCode);
            Assert.Contains("Successfully prepared server.", output);
            // packages.json in the tool directory records the installed package, and its Id is
            // matched as JSON written without spaces.
            Assert.Contains("\"Id\":\"GalmeZo.Exe\"", File.ReadAllText(Path.Combine(tools, "packages.json")));
            // The file carried by the feed's package lands in the tool directory.
            Assert.True(File.Exists(Path.Combine(tools, "GalmeZo.Exe.txt")));
        }

        [Fact]
        public void PrepareEnvironment_PreparesTheApplicationServersOnly()
        {
            using var trial = new EnvironmentTrial();

            var (exitCode, output) = trial.Run("-prepenv", trial.EnvironmentFile("Application Update"), "-s", trial.Feed);

            Assert.Equal(0, exitCode);
            Assert.Contains("Successfully prepared web servers.", output);
            Assert.True(File.Exists(Path.Combine(trial.ToolPath("WEB1"), "GalmeZo.Exe.txt")));
            // SHARED1 gets no packages.json, which shows that the shared server was not prepared.
            Assert.False(File.Exists(Path.Combine(trial.ToolPath("SHARED1"), "packages.json")));
        }

        [Fact]
        public void CheckEnvironment_ReportsEachServer_AsJson()
        {
            using var trial = new EnvironmentTrial();

            // -chkenv takes the environment file and the new licence, and -j turns the report into
            // a JSON array keyed by server Name.
            var (exitCode, output) = trial.Run("-chkenv", trial.EnvironmentFile("Application Update"), trial.NewLicence, "-s", trial.Feed, "-j");

            Assert.Equal(0, exitCode);
            var states = JsonDocument.Parse(output).RootElement.EnumerateArray().ToDictionary(e => e.GetProperty("Name").GetString());
            // The output is passed as the assertion message, so a failing check prints the whole
            // report.
            Assert.True(states["WEB1"].GetProperty("Available").GetBoolean(), output);
            // WEB1 is reachable but not up to date, because its tool package still needs the
            // Install action.
            Assert.False(states["WEB1"].GetProperty("UpToDate").GetBoolean());
            var tool = states["WEB1"].GetProperty("Dependencies").EnumerateArray().Single(d => d.GetProperty("Package").GetProperty("Id").GetString() == "GalmeZo.Exe");
            Assert.Equal("Install", tool.GetProperty("Action").GetString());
            Assert.True(states["SHARED1"].GetProperty("Available").GetBoolean(), output);
            // For SHARED1 the report asks for the rights on its cleanup directory to be checked.
            Assert.Contains("Check rights in " + trial.Cleanup("SHARED1"), output);
        }

        [Fact]
        public void UpdateEnvironment_DeploysTheLicence_CleansTheSharedServer_AndTakesTheWebsBackOnline()
        {
            using var trial = new EnvironmentTrial();

            var (exitCode, output) = trial.Run("-uenv", trial.EnvironmentFile("Application Update"), trial.NewLicence, "-w", trial.Controller, "-s", trial.Feed);

            Assert.Equal(0, exitCode);
            // The output is passed as the message, so a missing deployed file shows what the run
            // reported.
            Assert.True(File.Exists(Path.Combine(trial.WebPath("WEB1"), "GalmeZo.Exe.txt")), output);
            Assert.Empty(Directory.GetFileSystemEntries(trial.Cleanup("SHARED1")));
            // app_offline.htm must be gone after the update, meaning the web is back online.
            Assert.False(File.Exists(Path.Combine(trial.WebPath("WEB1"), "app_offline.htm")));
            // A server log ends with the last operation the server ran, so EndsWith checks that
            // this operation came last and succeeded.
            Assert.EndsWith("Operation 'deploy' succeeded.", trial.ServerLog("WEB1").TrimEnd());
            Assert.EndsWith("Operation 'cleanupdirectories' succeeded.", trial.ServerLog("SHARED1").TrimEnd());
        }

        [Fact]
        public void UpdateEnvironment_TakesASourceIndivDirectoryRelativeToTheWeb()
        {
            using var trial = new EnvironmentTrial();
            Directory.CreateDirectory(Path.Combine(trial.WebPath("WEB1"), "App_Data", "IndivSource"));
            File.WriteAllText(Path.Combine(trial.WebPath("WEB1"), "App_Data", "IndivSource", "extra.txt"), "extra");

            // -sid is given relative to the web path, and its content ends up under the web's
            // Indiv folder.
            var (exitCode, output) = trial.Run("-uenv", trial.EnvironmentFile("Application Update"), trial.NewLicence, "-w", trial.Controller, "-s", trial.Feed, "-sid", "App_Data/IndivSource");

            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(Path.Combine(trial.WebPath("WEB1"), "Indiv", "extra.txt")), output);
        }

        [Fact]
        public void UpdateEnvironment_SaysRollbackIsNotSupported_WhenNoCurrentLicenceIsFound()
        {
            using var trial = new EnvironmentTrial();

            // The exit code is ignored here; only the rollback message is checked.
            var (_, output) = trial.Run("-uenv", trial.EnvironmentFile("Application Update", withDatabase: true), trial.NewLicence, "-w", trial.Controller, "-s", trial.Feed, "-trantype", "Single");

            Assert.Contains("Rollback of web servers is not supported: No current configuration was found.", output);
        }

        [Fact]
        public void UpdateEnvironment_ReportsTheFailure_WhenADatabaseIsKept()
        {
            using var trial = new EnvironmentTrial();
            // The executable is removed from WEB1's tool path before the run, so the update cannot
            // complete on that server and the test checks how that outcome is reported.
            File.Delete(Path.Combine(trial.ToolPath("WEB1"), "GalmeZo.exe"));
            // KeepDatabase is spliced in by text replacement right after the Database type, so the
            // environment JSON must contain that exact text.
            var environment = trial.Environment("Application Update", withDatabase: true).Replace("\"Type\":\"Database\",", "\"Type\":\"Database\",\"KeepDatabase\":true,");

            var (_, output) = trial.Run("-uenv", environment, trial.NewLicence, "-w", trial.Controller, "-s", trial.Feed);

            // The outcome must be reported as a message, not as a failed dictionary key lookup.
            Assert.DoesNotContain("was not present in the dictionary", output);
            // The shared server's cleanup is logged as failed and skipped.
            Assert.Contains("Operation 'cleanupdirectories' failed: Skip server", trial.ServerLog("SHARED1"));
        }

        [Fact]
        public void UpdateAndCreateVersion_LeaveAKeptDatabaseAlone()
        {
            using var trial = new EnvironmentTrial();
            // Builds an environment for the given operation with KeepDatabase set on the database
            // server.
            string Kept(string operation) => trial.Environment(operation, withDatabase: true).Replace("\"Type\":\"Database\",", "\"Type\":\"Database\",\"KeepDatabase\":true,");

            var update = trial.Run("-uenv", Kept("Application Update"), trial.NewLicence, "-w", trial.Controller, "-s", trial.Feed);
            Assert.Equal(0, update.ExitCode);
            Assert.EndsWith("Operation 'deploy' succeeded.", trial.ServerLog("WEB1").TrimEnd());

            var version = trial.In("versions", "v1");
            var create = trial.Run("-cev", Kept("Create Environment Version"), version, "-w", trial.Controller);
            Assert.Equal(0, create.ExitCode);
            // With KeepDatabase set, creating a version writes no Database folder.
            Assert.False(Directory.Exists(Path.Combine(version, "Database")));
        }

        [Fact]
        public void UpdateEnvironment_HandsTheMaintenanceMessageUnchangedToTheWeb()
        {
            using var trial = new EnvironmentTrial();
            // The message mixes an umlaut, HTML, a dollar sign, a backtick, a semicolon and single
            // quotes, all of which quoting or formatting could alter on the way.
            const string message = "Zurück <a href=\"x\">$x</a> a`b; 'c'";

            trial.Run("-uenv", trial.EnvironmentFile("Application Update"), trial.NewLicence, "-w", trial.Controller, "-s", trial.Feed, "-mmsg", "Application_Message", message);

            // The controller log carries the task id in its name, and Single requires exactly one
            // such file.
            var controllerLog = Directory.GetFiles(trial.Logs, $"GalmeZo_*_{EnvironmentTrial.TaskId}.log").Single();
            // The logged call must carry the message text exactly as it was given.
            Assert.Contains("-mmsg Message " + message + ")...", File.ReadAllText(controllerLog));
        }

        [Fact]
        public void PreloadEnvironment_LoadsTheLicencePackagesIntoTheServerCache()
        {
            using var trial = new EnvironmentTrial();

            var (exitCode, output) = trial.Run("-plenv", trial.EnvironmentFile("Preload Update"), trial.NewLicence, "-w", trial.Controller, "-s", trial.Feed);

            Assert.Equal(0, exitCode);
            Assert.Contains($"Successfully preloaded packages '{trial.WebPath("WEB1")}'", output);
            // The preloaded package lands in WEB1's cache, named by its id and version.
            Assert.True(File.Exists(trial.In("srv", "WEB1", "cache", "GalmeZo.Exe.1.0.0.nupkg")));
            Assert.EndsWith("Operation 'preloadpackages' succeeded.", trial.ServerLog("WEB1").TrimEnd());
        }

        [Fact]
        public void BackupServer_CopiesTheLicence_AndZipsIndivWithoutTheEnvironmentKeys()
        {
            using var trial = new EnvironmentTrial();
            var destination = trial.In("backup");

            // The key after the destination, Api:Url, is the environment key to strip from the
            // backed-up Indiv configuration.
            var (exitCode, _) = trial.Run("-bsrv", destination, "Api:Url", "-w", trial.WebPath("WEB1"), "-ici", "-iic");

            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(Path.Combine(destination, "Web", "licence.json")));
            using var zip = ZipFile.OpenRead(Path.Combine(destination, "Web", "Indiv", "Indiv.zip"));
            Assert.NotNull(zip.GetEntry("custom.txt"));
            using var reader = new StreamReader(zip.GetEntry("Indiv.config").Open());
            var config = reader.ReadToEnd();
            // The Environment key stays in the zipped Indiv.config, while Api:Url, named on the
            // command line, is removed.
            Assert.Contains("key=\"Environment\"", config);
            Assert.DoesNotContain("Api:Url", config);
        }

        [Fact]
        public void CreateEnvironmentVersion_BacksUpTheMasterWebAndTheStorage()
        {
            using var trial = new EnvironmentTrial();
            var version = trial.In("versions", "v1");
            File.WriteAllText(Path.Combine(trial.Storage, "docs", "a.txt"), "a");
            // The file under Temp lets the test see that the backup leaves that directory out.
            File.WriteAllText(Path.Combine(trial.Storage, "Temp", "t.txt"), "t");

            var (exitCode, output) = trial.Run("-cev", trial.EnvironmentFile("Create Environment Version"), version, "-w", trial.Controller,
                "-sd", Path.Combine(version, "Storage"), "-ici", "-crtmd");

            Assert.Equal(0, exitCode);
            Assert.Contains("Successfully created environment version", output);
            Assert.True(File.Exists(Path.Combine(version, "Web", "licence.json")));
            Assert.True(File.Exists(Path.Combine(version, "Web", "Indiv", "Indiv.zip")));
            Assert.True(File.Exists(Path.Combine(version, "Storage", "docs", "a.txt")));
            // Temp is not copied into the version's storage.
            Assert.False(Directory.Exists(Path.Combine(version, "Storage", "Temp")));
            // -crtmd was passed, and Metadata.json must name its creator.
            Assert.Contains("CreatedBy", File.ReadAllText(Path.Combine(version, "Metadata.json")));
            // The storage backup runs on the storage server, whose log is named after it.
            Assert.EndsWith("Operation 'backupstorage' succeeded.", trial.ServerLog("Ablage").TrimEnd());
        }

        [Fact]
        public void CreateEnvironmentVersion_WithoutMasterWeb_StillBacksUpTheStorage()
        {
            using var trial = new EnvironmentTrial();
            var version = trial.In("versions", "v1");
            File.WriteAllText(Path.Combine(trial.Storage, "docs", "a.txt"), "a");
            // Master is switched off by text replacement, so the environment has no master web.
            File.WriteAllText(trial.In("environment.json"), trial.Environment("Create Environment Version").Replace("\"Master\":true", "\"Master\":false"));

            var (exitCode, output) = trial.Run("-cev", trial.In("environment.json"), version, "-w", trial.Controller, "-sd", Path.Combine(version, "Storage"));

            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(Path.Combine(version, "Storage", "docs", "a.txt")));
        }

        [Theory]
        [InlineData("\"BackupFilePath\":\"bak/AppDb.bak\"", "Operation 'backupdb' failed: SQL error occurred")]
        [InlineData("\"BackupFilePaths\":[\"https://x.blob.core.windows.net/c/AppDb.bak\"]", "-azpwd ***** -log")]
        public void CreateEnvironmentVersion_HandsTheDatabaseTargetAndAzurePasswordToTheBackup(string backupMember, string expectedInLog)
        {
            using var trial = new EnvironmentTrial();
            // backupMember is spliced into the database server's JSON. A single backup file path
            // reaches SQL and fails there; a list of blob paths makes the job pass the password
            // on, masked in the log.
            File.WriteAllText(trial.In("environment.json"), trial.Environment("Create Environment Version", withDatabase: true)
                .Replace("\"Type\":\"Database\",", "\"Type\":\"Database\"," + backupMember + ","));

            // The password contains a space, so it must reach the database server's job as one
            // argument.
            trial.Run("-cev", trial.In("environment.json"), trial.In("versions", "v1"), "-w", trial.Controller, "-azusr", "u@x", "-azpwd", "p w");

            Assert.Contains(expectedInLog, trial.ServerLog("DB1"));
        }

        [Fact]
        public void LoadEnvironmentVersion_RestoresStorageAndWebs_OrRefusesAMissingVersion()
        {
            using var trial = new EnvironmentTrial();
            var version = trial.In("versions", "v1");
            Directory.CreateDirectory(Path.Combine(version, "Web", "Indiv"));
            Directory.CreateDirectory(Path.Combine(version, "Storage", "docs"));
            // A minimal licence with no packages is enough for the web part of the load.
            File.WriteAllText(Path.Combine(version, "Web", "licence.json"), "{\"CustomerId\":\"4711\",\"Product\":\"Demo\",\"Release\":\"1\",\"Packages\":[]}");
            File.WriteAllText(Path.Combine(version, "Storage", "docs", "kept.txt"), "kept");
            File.WriteAllText(Path.Combine(trial.Storage, "docs", "junk.txt"), "junk");
            var environment = trial.EnvironmentFile("Load Environment Version");

            var missing = trial.Run("-lev", environment, trial.In("versions", "missing"), "-w", trial.Controller);
            // A missing version folder ends with exit code 20 and a "not exists" message.
            Assert.Equal(20, missing.ExitCode);
            Assert.Contains("not exists", missing.Output);

            // What-if leaves the storage as it is.
            Assert.Equal(0, trial.Run("-lev", environment, version, "-w", trial.Controller, "-sd", Path.Combine(version, "Storage"), "-s", trial.Feed, "-wf").ExitCode);
            Assert.True(File.Exists(Path.Combine(trial.Storage, "docs", "junk.txt")));
            // kept.txt is not copied yet, because what-if only logs what it would do.
            Assert.False(File.Exists(Path.Combine(trial.Storage, "docs", "kept.txt")));
            Assert.Contains("would be cleaned up and restored from", trial.ServerLog("Ablage"));

            var (exitCode, output) = trial.Run("-lev", environment, version, "-w", trial.Controller, "-sd", Path.Combine(version, "Storage"), "-s", trial.Feed);

            Assert.Equal(0, exitCode);
            Assert.Contains("Successfully loaded environment version", output);
            Assert.True(File.Exists(Path.Combine(trial.Storage, "docs", "kept.txt")));
            Assert.False(File.Exists(Path.Combine(trial.Storage, "docs", "junk.txt")));
            // The web's Indiv.config is rewritten with Api:Url and its value.
            Assert.Contains("key=\"Api:Url\" value=\"http://localhost/api\"", File.ReadAllText(Path.Combine(trial.WebPath("WEB1"), "Indiv", "Indiv.config")));
            // The shared server's cleanup directory is emptied, and the web is taken back online.
            Assert.Empty(Directory.GetFileSystemEntries(trial.Cleanup("SHARED1")));
            Assert.False(File.Exists(Path.Combine(trial.WebPath("WEB1"), "app_offline.htm")));
        }

        [Fact]
        public void LoadEnvironmentVersion_GoesOn_WhenTheControllerIndivConfigHasAnEnvironmentKeyWithoutValue()
        {
            using var trial = new EnvironmentTrial();
            Directory.CreateDirectory(Path.Combine(trial.Controller, "Indiv"));
            // The Environment key has no value attribute, and that must not stop the load from
            // starting.
            File.WriteAllText(Path.Combine(trial.Controller, "Indiv", "Indiv.config"), "<appSettings><add key=\"Environment\" /></appSettings>");
            var version = trial.In("versions", "v1");
            // The version folder is left empty; only the start message is checked, not the result.
            Directory.CreateDirectory(version);

            var (_, output) = trial.Run("-lev", trial.EnvironmentFile("Load Environment Version"), version, "-w", trial.Controller);

            Assert.Contains($"Start loading environment version '{version}'", output);
        }

        [Fact]
        public void RemoveEnvironmentVersion_DeletesTheFolder_AndOnlyWarnsWhenItIsGone()
        {
            using var trial = new EnvironmentTrial();
            var version = trial.In("versions", "v1");
            Directory.CreateDirectory(Path.Combine(version, "Web"));
            File.WriteAllText(Path.Combine(version, "Web", "licence.json"), "{}");

            Assert.Equal(0, trial.Run("-rev", version).ExitCode);
            Assert.False(Directory.Exists(version));

            // Removing the folder a second time still exits with 0, and the output says it was not
            // found.
            var again = trial.Run("-rev", version);
            Assert.Equal(0, again.ExitCode);
            Assert.Contains("not found", again.Output);
        }

        [Fact]
        public void RestoreAndCleanupStorage_ReplaceTheStorage_AndRecreateTheListedDirectories()
        {
            using var trial = new EnvironmentTrial();
            var version = trial.In("version");
            Directory.CreateDirectory(Path.Combine(version, "docs"));
            File.WriteAllText(Path.Combine(version, "docs", "kept.txt"), "kept");
            File.WriteAllText(Path.Combine(trial.Storage, "junk.txt"), "junk");
            File.WriteAllText(Path.Combine(trial.Storage, "Temp", "t.txt"), "t");
            var temp = Path.Combine(trial.Storage, "Temp");

            // -rst replaces the storage with the version's content, and -dlst names a directory to
            // recreate afterwards.
            Assert.Equal(0, trial.Run("-rst", version, trial.Storage, "-dlst", temp).ExitCode);
            Assert.True(File.Exists(Path.Combine(trial.Storage, "docs", "kept.txt")));
            Assert.False(File.Exists(Path.Combine(trial.Storage, "junk.txt")));
            // Temp exists again after the restore.
            Assert.True(Directory.Exists(temp));

            var whatIf = trial.Run("-clst", trial.Storage, "-dlst", temp, "-wf");
            Assert.Contains("would be cleaned up, and the additional directories", whatIf.Output);
            Assert.True(File.Exists(Path.Combine(trial.Storage, "docs", "kept.txt")));

            Assert.Equal(0, trial.Run("-clst", trial.Storage, "-dlst", temp).ExitCode);
            // After the cleanup, the listed directory is the only entry left in the storage.
            Assert.Equal(new[] { temp }, Directory.GetFileSystemEntries(trial.Storage));

            // Cleaning a storage that does not exist ends with exit code 20.
            Assert.Equal(20, trial.Run("-clst", trial.In("missing")).ExitCode);
        }

        [Fact]
        public async Task StartProgressWebserver_ServesThePage_TheServers_AServerLog_AndQuits()
        {
            using var trial = new EnvironmentTrial();
            Directory.CreateDirectory(trial.Logs);
            // The controller log name carries a timestamp and the task id, and each server log
            // appends _ and the server name.
            var log = Path.Combine(trial.Logs, $"GalmeZo_2026-01-01-120000_{EnvironmentTrial.TaskId}");
            File.WriteAllText(log + ".log", "01.01.2026 12:00:00  INFO Started.\r\n");
            File.WriteAllText(log + "_WEB1.log", "01.01.2026 12:00:01 TRACE [ACTION 1/1] Operation 'deploy' succeeded.\r\n");
            File.WriteAllText(log + "_SHARED1.log", "01.01.2026 12:00:01 ERROR [ACTION 1/1] Operation 'cleanupdirectories' failed: disk full\r\n");
            // The port comes from FreePort below and is handed to the progress server.
            var url = $"http://localhost:{FreePort()}/progress/";

            // The run blocks until Quit is requested, so it runs on a pool thread while the test
            // acts as the client.
            var run = Task.Run(() => trial.Run("-startpws", trial.EnvironmentFile("Load Environment Version"), trial.NewLicence, "http://localhost/home", url, "-w", trial.Controller, "-sbp"));
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string page = null;
            // Up to 50 attempts, each followed by a 200 ms pause, wait for the listener to come
            // up. If it never does, page stays null and the Contains below fails.
            for (int i = 0; i < 50 && page == null; i++)
            {
                try { page = await client.GetStringAsync(url); } catch (HttpRequestException) { await Task.Delay(200); }
            }

            Assert.Contains("<h1>TEST: Lädt Version</h1>", page);
            Assert.Contains("fetch(url", page);
            var servers = await client.GetStringAsync(url + "Servers");
            // WEB1's log ends in success and SHARED1's in an error, so their rows carry state_ok
            // and state_error in that order.
            Assert.Matches("WEB1</td>(.|\n)*state_ok(.|\n)*SHARED1</td>(.|\n)*state_error", servers.Replace("\r", ""));
            var serverLog = await client.GetAsync(url + "Serverlog?Name=SHARED1");
            // The server log is sent as a download named after the server.
            Assert.Equal("attachment; filename=\"SHARED1.log\"", serverLog.Content.Headers.ContentDisposition.ToString());
            Assert.Contains("Errors:", await serverLog.Content.ReadAsStringAsync());
            // Quit answers with its closing text and lets the blocked run return.
            Assert.Contains("Fortschrittsanzeige wird beendet", await client.GetStringAsync(url + "Quit"));

            // WaitAsync caps the wait, so a server that does not stop fails the test after 30
            // seconds instead of hanging it.
            var (exitCode, output) = await run.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, exitCode);
            Assert.Contains(url, output);
        }

        /// <summary>
        /// Starting a listener on port 0 makes the system pick a free port. Only the number is
        /// read, and the listener is stopped so the port can be bound again.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
