/*
 * Gives each test its own temporary folder and points two process-wide environment variables at
 * it: GALMEZO_IIS_DIR at an iis folder inside it, and systemroot at the repository's stubs/appcmd
 * folder. Run passes arguments to Program.Main through ProgramRun. Dispose puts back the values
 * both variables had when the runner was built and deletes the folder, so each runner should be
 * disposed before the next one is made.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalmeZo.Tests.Web
{
    /// <summary>
    /// A temporary folder for one test, and Program.Main run with arguments, its console output
    /// captured. The IIS stand-ins are pointed at a folder inside it.
    /// </summary>
    public sealed class WebJobRunner : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these read the values from before
        /// the constructor overwrites them.
        /// </summary>
        private readonly string _oldIisDir = System.Environment.GetEnvironmentVariable("GALMEZO_IIS_DIR");
        private readonly string _oldSystemRoot = System.Environment.GetEnvironmentVariable("systemroot");

        public WebJobRunner()
        {
            // The "N" format writes the Guid as 32 hex digits with no hyphens, so every runner
            // gets a new folder name.
            Root = Path.Combine(Path.GetTempPath(), "galmezo-web-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            System.Environment.SetEnvironmentVariable("GALMEZO_IIS_DIR", IisDirectory);
            // When no stubs/appcmd folder is found this passes null, which removes systemroot for
            // the process.
            System.Environment.SetEnvironmentVariable("systemroot", FindAppCmdRoot());
        }

        public string Root { get; }

        /// <summary>
        /// Only Root is created by the constructor; the iis folder inside it is not.
        /// </summary>
        public string IisDirectory => Path.Combine(Root, "iis");

        public string ApplicationHostConfig => Path.Combine(IisDirectory, "applicationHost.config");

        /// <summary>
        /// stubs/appcmd of the repository (found above this source file): the folder that holds
        /// system32/inetsrv/appcmd.exe.
        /// </summary>
        private static string FindAppCmdRoot([CallerFilePath] string sourceFile = null)
        {
            var directory = new DirectoryInfo(Path.GetDirectoryName(sourceFile));
            // CallerFilePath fills sourceFile at compile time with this file's path, and the loop
            // climbs parent folders until one holds stubs/appcmd or the drive root is passed.
            while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "stubs", "appcmd")))
            {
                directory = directory.Parent;
            }
            return directory == null ? null : Path.Combine(directory.FullName, "stubs", "appcmd");
        }

        public string In(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

        public string Write(string relativePath, string content)
        {
            var path = Path.Combine(Root, relativePath);
            // Creates any missing folders on the way, so relativePath may name nested folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public (int ExitCode, string Output) Run(params string[] args) => ProgramRun.Main(args);

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable("GALMEZO_IIS_DIR", _oldIisDir);
            System.Environment.SetEnvironmentVariable("systemroot", _oldSystemRoot);
            try
            {
                // Only IOException is caught; other exceptions from Delete still reach the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
