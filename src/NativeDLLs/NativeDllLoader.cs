/*
 * Copies a native DLL embedded as a manifest resource into a fixed folder under the temp
 * directory, loads it into the process with LoadLibrary, and then adds that folder to the process
 * PATH. EnsureLoaded reads the whole resource into memory once. ContentEquals compares a file
 * against those bytes twice: first to decide whether the file must be rewritten, then again while
 * the file is held open without write sharing, just before loading. PATH is only changed after a
 * successful load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GalmeZo.NativeDLLs
{
    using Environment = System.Environment;
    internal class NativeDllLoader
    {
        /// <summary>
        /// Meant to be passed as strDllName; the resource name then becomes the prefix plus this
        /// file name.
        /// </summary>
        internal const string MICROSOFT_DATA_SQLCLIENT_SNI_X64_DLL = "Microsoft.Data.SqlClient.SNI.x64.dll";
        /// <summary>
        /// Used twice: as the manifest resource name prefix, and, with its trailing dot trimmed, as
        /// the name of the folder under the temp path.
        /// </summary>
        private const string RESOURCE_PREFIX = "GalmeZo.NativeDLLs.";

        /// <summary>
        /// SetLastError = true is needed so Marshal.GetLastWin32Error below returns the error from
        /// LoadLibrary itself.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Throws InvalidOperationException when the resource is missing or the file on disk still
        /// differs at load time, and Win32Exception when LoadLibrary fails. Repeated calls reuse
        /// the extracted file when its bytes already match.
        /// </summary>
        public static void EnsureLoaded(string strDllName)
        {
            if (String.IsNullOrEmpty(strDllName))
            {
                throw new ArgumentNullException("strDllName");
            }

            String strResourceName = RESOURCE_PREFIX + strDllName;
            String strWorkingDir = Path.Combine(Path.GetTempPath(), RESOURCE_PREFIX.TrimEnd('.'));
            if (!Directory.Exists(strWorkingDir))
            {
                Directory.CreateDirectory(strWorkingDir);
            }

            var dllPath = Path.Combine(strWorkingDir, strDllName);

            // The resource is buffered in full because its bytes are used three times: for the
            // first comparison, for writing, and for the check under lock.
            byte[] expected;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(strResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException($"Resource stream '{strResourceName}' not found.");
                }
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    expected = memoryStream.ToArray();
                }
            }

            bool upToDate = false;
            if (File.Exists(dllPath))
            {
                // The wide sharing flags let this comparison open the file even while other
                // handles to it are open.
                using (var existing = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    upToDate = ContentEquals(existing, expected);
                }
            }
            // File.Create truncates and rewrites the file when it is missing or differs from the
            // resource.
            if (!upToDate)
            {
                using (var fileStream = File.Create(dllPath))
                {
                    fileStream.Write(expected, 0, expected.Length);
                }
            }

            IntPtr hModule;
            int err = 0;
            // keep the file open without write sharing so it cannot change between the check and the load
            using (var lockStream = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!ContentEquals(lockStream, expected))
                {
                    throw new InvalidOperationException($"Content of '{dllPath}' does not match resource '{strResourceName}'.");
                }
                hModule = LoadLibrary(dllPath);
                if (hModule == IntPtr.Zero)
                {
                    // The error is read right after the call, before any other interop can
                    // overwrite it.
                    err = Marshal.GetLastWin32Error();
                }
            }

            if (hModule == IntPtr.Zero)
            {
                // An exception generated from the Win32 error code upon failure
                throw new Win32Exception(err, "LoadLibrary failed: " + dllPath);
            }
            else
            {
                string envPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                var dirs = envPath.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
                // The comparison ignores case and empty entries, so repeated calls add the folder
                // to PATH only once. SetEnvironmentVariable changes PATH for this process only.
                if(!dirs.Contains(strWorkingDir, StringComparer.OrdinalIgnoreCase))
                {
                    Environment.SetEnvironmentVariable("PATH", strWorkingDir + Path.PathSeparator + envPath);
                }
            }
        }

        /// <summary>
        /// Checks the length first and returns false without reading when it differs. It then reads
        /// from the current position until the buffer is full, and returns false if the stream ends
        /// early. Both callers pass freshly opened streams at position 0.
        /// </summary>
        private static bool ContentEquals(Stream stream, byte[] expected)
        {
            if (stream.Length != expected.Length)
            {
                return false;
            }
            var buffer = new byte[expected.Length];
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return buffer.SequenceEqual(expected);
        }
    }
}
