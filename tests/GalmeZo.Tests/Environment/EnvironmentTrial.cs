/*
 * Builds a throwaway environment for the environment jobs. It holds a feed with one package, a
 * controller folder whose App_Data/logs ServerLog reads, a storage folder, and two servers, WEB1
 * and SHARED1, each with a web folder, a tool path and a cleanup folder. The constructor lays all
 * of this out. Environment or EnvironmentFile describes it as JSON for a chosen operation, Run
 * hands arguments to ProgramRun.Main, and ServerLog reads what a run logged. Every path is derived
 * from Root through In, so one Dispose removes everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GalmeZo.Tests.Environment
{
    /// <summary>
    /// A temporary folder with servers on localhost, each in its own folders, a launcher named
    /// GalmeZo.exe in each tool path and bin folder that starts the built program, a folder feed
    /// holding GalmeZo.Exe, a controller web and a storage folder.
    /// </summary>
    internal sealed class EnvironmentTrial : IDisposable
    {
        /// <summary>
        /// Written into the environment JSON and used in ServerLog's file pattern, so only logs
        /// carrying this task id are found.
        /// </summary>
        public const string TaskId = "3f2c8a1e-0b7d-4c55-9a64-1d2e3f405162";

        /// <summary>
        /// A database that refuses at once: nothing listens on port 1.
        /// </summary>
        public const string RefusedConnection = "Server=127.0.0.1,1;Database=AppDb;User Id=sa;Password=x;Connect Timeout=1";

        public EnvironmentTrial()
        {
            // A fresh GUID per instance keeps parallel or leftover trials from sharing folders.
            Root = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.Environment." + Guid.NewGuid().ToString("N"));
            // CreateDirectory also creates missing parents, so this line makes Root as well, and
            // the docs and Temp lines make Storage.
            Directory.CreateDirectory(Feed);
            Directory.CreateDirectory(Controller);
            Directory.CreateDirectory(Path.Combine(Storage, "docs"));
            Directory.CreateDirectory(Path.Combine(Storage, "Temp"));

            // The nupkg is a plain zip whose nuspec names GalmeZo.Exe 1.0.0, the same id and
            // version that NewLicence lists.
            using (var zip = ZipFile.Open(Path.Combine(Feed, "GalmeZo.Exe.1.0.0.nupkg"), ZipArchiveMode.Create))
            {
                AddEntry(zip, "GalmeZo.Exe.nuspec", "<?xml version=\"1.0\"?><package><metadata><id>GalmeZo.Exe</id><version>1.0.0</version><authors>test</authors><description>tool</description></metadata></package>");
                AddEntry(zip, "GalmeZo.Exe.txt", "tool 1.0.0");
            }

            // WEB1 must be built before the files below are written, because Web creates the Indiv
            // folder they go into.
            Web("WEB1");
            Web("SHARED1");
            // The installed licence has Release 1 and no packages, while NewLicence has Release 2
            // and lists GalmeZo.Exe 1.0.0.
            File.WriteAllText(Path.Combine(WebPath("WEB1"), "licence.json"), "{\"CustomerId\":\"4711\",\"Product\":\"Demo\",\"Release\":\"1\",\"Packages\":[]}");
            // The Api:Url value here equals the IndivConfig entry in the Informations that
            // Environment writes.
            File.WriteAllText(Path.Combine(WebPath("WEB1"), "Indiv", "Indiv.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><appSettings><add key=\"Environment\" value=\"Test\" /><add key=\"Api:Url\" value=\"http://localhost/api\" /></appSettings>");
            File.WriteAllText(Path.Combine(WebPath("WEB1"), "Indiv", "custom.txt"), "custom");
            File.WriteAllText(NewLicence, "{\"CustomerId\":\"4711\",\"Product\":\"Demo\",\"Release\":\"2\",\"Packages\":[{\"Id\":\"GalmeZo.Exe\",\"Version\":\"1.0.0\"}]}");
        }

        public string Root { get; }
        public string Feed => In("feed");
        public string Controller => In("ctl");
        public string Storage => In("storage");
        public string NewLicence => In("newlicence.json");
        public string Logs => Path.Combine(Controller, "App_Data", "logs");

        /// <summary>
        /// Puts Root in front of the parts before calling Path.Combine, so In("srv", "WEB1", "web")
        /// gives Root/srv/WEB1/web.
        /// </summary>
        public string In(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

        public string WebPath(string server) => In("srv", server, "web");
        public string ToolPath(string server) => In("srv", server, "tools");
        public string Cleanup(string server) => In("srv", server, "temp");

        /// <summary>
        /// The environment JSON: WEB1 (Application, master) and SHARED1 (SharedApplication), and
        /// DB1 (Database, refusing) when asked for.
        /// </summary>
        public string Environment(string operation, bool withDatabase = false)
        {
            // Only WEB1 is master and has a CachePath. Only SHARED1 names DirectoriesToCleanUp,
            // which is its temp folder seeded with old.tmp.
            var servers = new List<string>
            {
                $"{{\"Name\":\"WEB1\",\"Type\":\"Application\",\"SortNr\":1,\"Master\":true,\"Hostname\":\"localhost\",\"Path\":\"{WebPath("WEB1")}\",\"ToolPath\":\"{ToolPath("WEB1")}\",\"CachePath\":\"{In("srv", "WEB1", "cache")}\"}}",
                $"{{\"Name\":\"SHARED1\",\"Type\":\"SharedApplication\",\"SortNr\":2,\"Hostname\":\"localhost\",\"Path\":\"{WebPath("SHARED1")}\",\"ToolPath\":\"{ToolPath("SHARED1")}\",\"DirectoriesToCleanUp\":\"{Cleanup("SHARED1")}\"}}"
            };
            if (withDatabase)
            {
                // DB1 has no paths, only a connection string, and it shares SortNr 1 with WEB1.
                servers.Add($"{{\"Name\":\"DB1\",\"Type\":\"Database\",\"SortNr\":1,\"ConnectionString\":\"{RefusedConnection}\"}}");
            }

            // Product Demo and Release 1 match WEB1's licence.json, and both storage paths are
            // folders the constructor created.
            return $"{{\"TaskId\":\"{TaskId}\",\"Name\":\"TEST\",\"Type\":\"Test\",\"Product\":\"Demo\",\"Release\":\"1\",\"Operation\":\"{operation}\"," +
                $"\"StorageDirectory\":\"{Storage}\",\"TemporaryStorageDirectories\":[\"{Path.Combine(Storage, "Temp")}\"]," +
                "\"Metadata\":[{\"Name\":\"CreatedBy\",\"Value\":\"test\"}]," +
                "\"Informations\":[{\"Name\":\"Api:Url\",\"Value\":\"http://localhost/api\",\"Type\":\"IndivConfig\"}]," +
                $"\"Servers\":[{string.Join(",", servers)}]}}";
        }

        /// <summary>
        /// Writes the environment as a file and returns its path.
        /// </summary>
        public string EnvironmentFile(string operation, bool withDatabase = false)
        {
            // Every call overwrites the same environment.json, so a later call with another
            // operation replaces the earlier file.
            var file = In("environment.json");
            File.WriteAllText(file, Environment(operation, withDatabase));
            return file;
        }

        /// <summary>
        /// The log of one server from the newest controller log of the task.
        /// </summary>
        public string ServerLog(string server)
        {
            // GetFiles throws if Logs does not exist and Last throws when nothing matches, so call
            // this only after a run has logged. Among the matches, the name that sorts last is
            // taken.
            var controllerLog = Directory.GetFiles(Logs, $"GalmeZo_*_{TaskId}.log").OrderBy(f => f).Last();
            // The server log sits beside the controller log with the server name inserted before
            // the extension, so GalmeZo_x_<TaskId>.log becomes GalmeZo_x_<TaskId>_WEB1.log.
            return File.ReadAllText(controllerLog.Replace(".log", "_" + server + ".log"));
        }

        /// <summary>
        /// Unlike IndivWeb.Run, this adds no -w, so callers pass every argument themselves.
        /// </summary>
        public (int ExitCode, string Output) Run(params string[] args) => ProgramRun.Main(args);

        public void Dispose()
        {
            // An IOException during the delete, such as a file still held open, leaves the folder
            // behind instead of failing the test.
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        private void Web(string server)
        {
            // Creating Indiv also creates the server's web folder above it.
            Directory.CreateDirectory(Path.Combine(WebPath(server), "Indiv"));
            Directory.CreateDirectory(Cleanup(server));
            // old.tmp gives the cleanup folder something to remove.
            File.WriteAllText(Path.Combine(Cleanup(server), "old.tmp"), "old");
            Launcher(ToolPath(server));
            Launcher(Path.Combine(WebPath(server), "bin"));
        }

        /// <summary>
        /// GalmeZo.exe that starts the program built beside the tests.
        /// </summary>
        private static void Launcher(string directory)
        {
            Directory.CreateDirectory(directory);
            // When the test host itself runs as dotnet, its full path is reused. Otherwise the
            // script relies on dotnet being found on the PATH.
            var dotnet = System.Environment.ProcessPath != null && Path.GetFileNameWithoutExtension(System.Environment.ProcessPath) == "dotnet"
                ? System.Environment.ProcessPath
                : "dotnet";
            var file = Path.Combine(directory, "GalmeZo.exe");
            // Despite the .exe name this is a shell script: it execs dotnet on the assembly
            // holding Program and forwards all its arguments through "$@".
            File.WriteAllText(file, $"#!/bin/sh\nexec '{dotnet}' '{typeof(Program).Assembly.Location}' \"$@\"\n");
            // Read, write and execute for the owner only; without the execute bit the script could
            // not be started.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        private static void AddEntry(ZipArchive zip, string name, string content)
        {
            // Disposing the writer flushes and closes the entry before the next one is created,
            // which Create mode requires because only one entry may be open at a time.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
        }
    }
}
