// Stand-in for System.Web.Compilation.ClientBuildManager (ASP.NET precompilation, .NET Framework
// System.Web.dll only). It compiles nothing: PrecompileApplication walks the pages of the
// application (.aspx, .ascx, .asmx, .ashx, .master), skips the excluded virtual paths, reports
// each page through ReportProgress and a server block ("<%" ... "%>") that is not closed or not
// opened through ReportParseError. Without a physical source directory, the application is
// looked up by its virtual path in the IIS configuration stand-in (Microsoft.Web.Administration).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;

namespace System.Web.Compilation
{
    public sealed class ClientBuildManager : IDisposable
    {
        private static readonly string[] PageExtensions = { ".aspx", ".ascx", ".asmx", ".ashx", ".master" };

        private readonly string _appVirtualDir;
        private readonly string _appPhysicalSourceDir;
        private readonly ClientBuildManagerParameter _parameter;

        /// <summary>
        /// The target directory is not used, because nothing is compiled.
        /// </summary>
        public ClientBuildManager(string appVirtualDir, string appPhysicalSourceDir, string appPhysicalTargetDir, ClientBuildManagerParameter parameter)
        {
            _appVirtualDir = "/" + (appVirtualDir ?? string.Empty).Trim('/');
            _appPhysicalSourceDir = appPhysicalSourceDir;
            _parameter = parameter ?? new ClientBuildManagerParameter();
        }

        public void PrecompileApplication(ClientBuildManagerCallback callback)
        {
            string root = _appPhysicalSourceDir ?? MapApplication(_appVirtualDir);
            if (!Directory.Exists(root))
            {
                throw new DirectoryNotFoundException("The directory '" + root + "' of the application '" + _appVirtualDir + "' doesn't exist.");
            }
            string[] excluded = _parameter.ExcludedVirtualPaths
                .Select(p => p.Replace('\\', '/').TrimStart('~').Trim('/'))
                .Where(p => p.Length > 0)
                .ToArray();
            IEnumerable<string> pages = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => PageExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal);
            foreach (string page in pages)
            {
                string relativePath = Path.GetRelativePath(root, page).Replace('\\', '/');
                if (excluded.Any(e => relativePath.Equals(e, StringComparison.OrdinalIgnoreCase) || relativePath.StartsWith(e + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                string virtualPath = (_appVirtualDir == "/" ? string.Empty : _appVirtualDir) + "/" + relativePath;
                callback?.ReportProgress("Precompiling '" + virtualPath + "'.");
                int line = FindMalformedServerBlock(File.ReadAllText(page));
                if (line > 0)
                {
                    callback?.ReportParseError(new ParserError("Server block is not well formed.", virtualPath, line));
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The line of the first "%>" without a "<%" before it, or of a "<%" that is not closed
        /// before the next "<%" or the end; 0 when every server block is well formed.
        /// </summary>
        private static int FindMalformedServerBlock(string content)
        {
            int openAt = -1;
            for (int i = 0; i < content.Length - 1; i++)
            {
                if (content[i] == '<' && content[i + 1] == '%')
                {
                    if (openAt >= 0)
                    {
                        return LineOf(content, openAt);
                    }
                    openAt = i;
                    i++;
                }
                else if (content[i] == '%' && content[i + 1] == '>')
                {
                    if (openAt < 0)
                    {
                        return LineOf(content, i);
                    }
                    openAt = -1;
                    i++;
                }
            }
            return openAt >= 0 ? LineOf(content, openAt) : 0;
        }

        private static int LineOf(string content, int index)
        {
            return content.Take(index).Count(c => c == '\n') + 1;
        }

        /// <summary>
        /// The physical path of the root virtual directory of the application with this path in
        /// the IIS configuration.
        /// </summary>
        private static string MapApplication(string appVirtualDir)
        {
            using (ServerManager serverManager = ServerManager.OpenRemote(System.Environment.MachineName.ToLower()))
            {
                foreach (Site site in serverManager.Sites)
                {
                    Application application = site.Applications[appVirtualDir];
                    VirtualDirectory root = application?.VirtualDirectories.FirstOrDefault(v => v.Path == "/");
                    if (root != null)
                    {
                        return System.Environment.ExpandEnvironmentVariables(root.PhysicalPath);
                    }
                }
            }
            throw new InvalidOperationException("Failed to map the path '" + appVirtualDir + "'.");
        }
    }
}
