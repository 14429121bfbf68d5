/*
 * Builds the HTML of a progress page for an environment operation and answers status questions
 * about the servers taking part in it. The constructor loads an embedded HTML template and image
 * data URIs once and fills in the template's static placeholders. GetFullContent then inserts the
 * server table, which GetServersContent rebuilds on every call from parsed per-server log files.
 * Those files are parsed by GetLatestServerLogFiles, which keeps the result in the default memory
 * cache for one second so that repeated polls and the state queries share one parse. A message and
 * its error flag can be set from another thread and are read under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Text;
using System.Web;
using GalmeZo.Common;
using GalmeZo.Environment.Common;
using GalmeZo.Output;
using GalmeZo.Output.JSON;
using GalmeZo.Output.Logging;
using GalmeZo.Web;
using ProgressType = GalmeZo.Common.ProgressType;

namespace GalmeZo.Environment.HttpListener
{
    public class ProgressContent
    {
        /// <summary>
        /// Relative routes that GetAbsolutePath appends to the listener's base path; the results
        /// are written into the page as the polling, log, go-online and quit URLs.
        /// </summary>
        public const string SERVERS_URL = "/Servers";
        public const string LOG_URL = "/Serverlog";
        public const string GOONLINE_URL = "/GoOnline";
        public const string QUIT_URL = "/Quit";

        #region Private Fields

        private const string UNKNOWN_VALUE = "Unknown";
        /// <summary>
        /// Keys into Images; each maps to a data URI built from an embedded image in
        /// PrepareStaticContent.
        /// </summary>
        private const string IMAGE_ERROR = "IMAGE_ERROR";
        private const string IMAGE_LOGFILE = "IMAGE_LOGFILE";
        private const string IMAGE_LOGO = "IMAGE_LOGO";
        private const string IMAGE_OK = "IMAGE_OK";
        private const string IMAGE_RUNNING = "IMAGE_RUNNING";
        private const string IMAGE_RUNNING_WITH_ERROR = "IMAGE_RUNNING_WITH_ERROR";
        private const string IMAGE_WAITING = "IMAGE_WAITING";

        /// <summary>
        /// Fixed key in MemoryCache.Default, so every instance in the process reads and writes the
        /// same cached log list.
        /// </summary>
        private const string CACHE_KEY = "LogFiles";

        /// <summary>
        /// Guards _strMessage and _bIsErrorMessage; SetMessage writes both under this lock so a
        /// reader never sees one updated without the other.
        /// </summary>
        private readonly object _objMonitor = new object();
        
        private bool _bIsErrorMessage;
        private string _strMessage;

        #endregion

        #region Public Fields

        public bool IsGoingOnline { get; set; }

        #endregion

        #region Private Properties

        /// <summary>
        /// Replaced as a whole in PrepareStaticContent; it must be filled before ReplaceTags or
        /// GetIconByState index into it.
        /// </summary>
        private Dictionary<string, string> Images { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Template with every static tag already replaced; only the {server} placeholder is left
        /// for GetFullContent.
        /// </summary>
        private string HtmlProgressPage { get; set; }

        private Command Command { get; }
        private JSONEnvironment Environment { get; }
        private ILicence Licence { get; }
        private Uri Uri { get; }
        private string HomeURL { get; }

        private string ServersAbsolutePath => GetAbsolutePath(SERVERS_URL);
        private string LogAbsolutePath => GetAbsolutePath(LOG_URL);
        private string GoOnlineAbsolutePath => GetAbsolutePath(GOONLINE_URL);
        private string QuitAbsolutePath => GetAbsolutePath(QUIT_URL);

        private bool IsErrorMessage
        {
            get
            {
                lock (_objMonitor)
                {
                    return _bIsErrorMessage;
                }
            }
        }

        private string Message
        {
            get
            {
                lock (_objMonitor)
                {
                    return _strMessage;
                }
            }
        }

        #endregion

        #region Ctor

        /// <summary>
        /// Licence and strHomeURL may be null; ReplaceTags falls back to the unknown value for a
        /// blank HomeURL. PrepareStaticContent has to run last because it reads Environment,
        /// Licence and Uri.
        /// </summary>
        public ProgressContent(Command command, JSONEnvironment environment, ILicence licence, Uri uri, string strHomeURL)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            if (uri == null) throw new ArgumentNullException(nameof(uri));

            Command = command;
            Environment = environment;
            Licence = licence;
            Uri = uri;
            HomeURL = strHomeURL;
            PrepareStaticContent();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Called from whichever thread reports status; the next GetServersContent call shows the
        /// text in the message box, styled as an error when the flag is set.
        /// </summary>
        public void SetMessage(string strMessage, bool bIsErrorMessage)
        {
            lock (_objMonitor)
            {
                _strMessage = strMessage;
                _bIsErrorMessage = bIsErrorMessage;
            }
        }

        public string GetFullContent()
        {
            // Only the first template load happens in the constructor; each call re-reads the logs
            // through GetServersContent.
            return HtmlProgressPage.Replace("{server}", GetServersContent());
        }

        /// <summary>
        /// Emits one table row per server, then style blocks that show or hide the menu, the
        /// buttons and the message box. The page polls this output, so visibility is recomputed
        /// from the current log states every time.
        /// </summary>
        public string GetServersContent()
        {
            var strContent = string.Empty;
            var logFiles = GetLatestServerLogFiles();

            // Ordered by server type, then name, so rows keep a stable order between polls.
            foreach (var server in Environment.Servers.OrderBy(s => s.ServerType).ThenBy(s => s.Name))
            {
                // Matches a log by both name and type, case-insensitively; a server without a
                // parsed log gets an empty LogFile and renders with no progress.
                var t = logFiles.FirstOrDefault(l => l.Item1.Name.Equals(server.Name, StringComparison.OrdinalIgnoreCase) && l.Item1.Type.Equals(server.Type, StringComparison.OrdinalIgnoreCase));
                var logFile = t != null ? t.Item2 : new LogFile(new List<LogEntry>());
                strContent += GetServerContent(server, logFile);
            }

            var bAnyServerFailed = AnyServerFailed();
            var bAllServersFinished = AreAllServersFinished();
            // Example: all servers finished and MaintenanceMode is KeepOffline, so the menu is
            // shown; with GoOnlineOnSuccess it is shown only if a server failed.
            var bWasOnlineOnSuccess = bAllServersFinished && (Command.MaintenanceMode.Equals("KeepOffline", StringComparison.OrdinalIgnoreCase) || (Command.MaintenanceMode.Equals("GoOnlineOnSuccess", StringComparison.OrdinalIgnoreCase) && bAnyServerFailed));
            strContent += string.Concat("\r\n<style>.menu { display: ", bWasOnlineOnSuccess ? "block" : "none", "; }</style>");

            var bAddMenuControlBtnGoOnline = !string.IsNullOrWhiteSpace(Environment.Operation) && Environment.Operation.Equals("Load Environment Version", StringComparison.OrdinalIgnoreCase);
            var bAddMenuControlBtnCreateVersion = !string.IsNullOrWhiteSpace(Environment.Operation) && Environment.Operation.Equals("Create Environment Version", StringComparison.OrdinalIgnoreCase);
            // Go Online is never shown for a create-version run. Otherwise it needs every server
            // finished, the web offline or going online, and, when DisableGoOnlineOnError is set,
            // no failed server.
            var bShowMenuControlBtnGoOnline = !bAddMenuControlBtnCreateVersion && bAllServersFinished && !(Command.DisableGoOnlineOnError && bAnyServerFailed) && IsOrWasWebOffline();
            strContent += string.Concat("\r\n<style>#btnGoOnline { display: ", bShowMenuControlBtnGoOnline ? "inline" : "none", "; }</style>");

            // Only for a load-version run that has finished with a failure or under KeepOffline.
            // The button appears directly when the web is offline; if the web is online, Quit is
            // offered instead.
            var bShowMenuBtnStayOffline = bAddMenuControlBtnGoOnline && bAllServersFinished && (bAnyServerFailed || Command.MaintenanceMode.Equals("KeepOffline", StringComparison.OrdinalIgnoreCase));
            var bShowMenuBtnStayOfflineDirect = bShowMenuBtnStayOffline && IsOrWasWebOffline();
            strContent += string.Concat("\r\n<style>#btnStayOffline { display: ", bShowMenuBtnStayOfflineDirect ? "inline" : "none", "; }</style>");

            var bShowMenuControlBtnQuit = (bShowMenuBtnStayOffline && !IsOrWasWebOffline()) || bAddMenuControlBtnCreateVersion;
            strContent += string.Concat("\r\n<style>#btnQuit { display: ", bShowMenuControlBtnQuit ? "inline" : "none", "; }</style>");

            strContent += string.Concat("\r\n<style>.messagebox { display: ", !string.IsNullOrWhiteSpace(Message) ? "block" : "none", "; background-color: ", IsErrorMessage ? "#e58a8a" : "#95d1e5", "; }</style>");
            if (!string.IsNullOrWhiteSpace(Message))
            {
                // Double quotes become single quotes, backslashes are doubled and CRLF becomes
                // <br>, so the text fits inside the quoted JavaScript string. Example: a "b" CRLF
                // c turns into a 'b'<br>c.
                strContent += string.Concat("<script>$(function() { $(\"#messagebox\").html(\"", Message.Replace("\"", "'").Replace("\\", "\\\\").Replace("\r\n", "<br>"), "\"); })();</script>");
            }

            return strContent;
        }

        /// <summary>
        /// Returns null for a blank name or an unknown server. Matching is by name only, so the
        /// first server with that name wins.
        /// </summary>
        public string GetServerLogContent(string strServerName)
        {
            if (string.IsNullOrWhiteSpace(strServerName))
            {
                return null;
            }

            var t = GetLatestServerLogFiles().FirstOrDefault(l => l.Item1.Name.Equals(strServerName, StringComparison.OrdinalIgnoreCase));
            if (t == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            // Only database servers get the summary that includes SQL details.
            sb.AppendLine("Environment:\r\n" + (t.Item1.ServerType == ServerType.Database ? Environment.TechSummary : Environment.TechSummaryWithoutSQL) + "\r\n");
            if (Licence != null)
            {
                sb.AppendLine("Licence:\r\n" + Licence.TechSummary + "\r\n");
            }
            sb.AppendLine("Server:\r\n" + t.Item1.TechSummary + "\r\n");
            // Lists the error summary ahead of the full log.
            if (t.Item2.HasErrors())
            {
                sb.AppendLine("Errors:");
                foreach (var error in t.Item2.GetErrorSummary())
                {
                    sb.AppendLine(error.ToString());
                }
                sb.AppendLine();
            }
            sb.AppendLine("Log:");
            foreach (var logEntry in t.Item2.Entries)
            {
                sb.AppendLine(logEntry.ToString());
            }
            return sb.ToString();
        }

        public bool AnyServerStarted()
        {
            // True once any server has left the Waiting state.
            return GetLatestServerLogFiles().Any(t => t.Item2.ServerState != ServerState.Waiting);
        }

        public bool AreAllServersFinished()
        {
            // On an empty list, which is what a missing log path gives, All returns true, so no
            // servers counts as finished.
            return GetLatestServerLogFiles().All(t => t.Item2.ServerState == ServerState.Success || t.Item2.ServerState == ServerState.Failed);
        }

        public bool AreAllServersFinishedSuccessfully()
        {
            // Servers still running with errors count as not successful here.
            return GetLatestServerLogFiles().All(t => t.Item2.ServerState == ServerState.Success);
        }

        public bool AnyServerFailed()
        {
            // False when no logs could be located.
            return GetLatestServerLogFiles().Any(t => t.Item2.ServerState == ServerState.Failed);
        }

        /// <summary>
        /// Uses file write times rather than parsed entries. With no servers or no log path the
        /// list is empty and Max throws InvalidOperationException.
        /// </summary>
        public DateTime GetLatestServerActivity()
        {
            return GetLogFiles().Max(t => t.Item2);
        }

        public bool IsOrWasWebOffline()
        {
            // Check current WebOffline state.
            var wm = new WebManager(Command, new StandardOutput());
            // IsGoingOnline keeps this true after going online has been requested, even once the
            // web already reports online.
            return !wm.IsWebOnline() || IsGoingOnline;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Joins the listener's base path and a route so exactly one slash separates them. Example:
        /// /progress/ and /Servers give /progress/Servers; /progress and Servers also give
        /// /progress/Servers.
        /// </summary>
        private string GetAbsolutePath(string strAdditionalPath)
        {
            if (string.IsNullOrWhiteSpace(strAdditionalPath))
            {
                return Uri.AbsolutePath;
            }

            // Both sides carry a slash, so drop the one on the route.
            if (!string.IsNullOrWhiteSpace(Uri.AbsolutePath) && Uri.AbsolutePath.EndsWith("/") && strAdditionalPath.StartsWith("/"))
            {
                strAdditionalPath = strAdditionalPath.TrimStart('/');
            }

            // Neither side carries a slash, so add one.
            if (!string.IsNullOrWhiteSpace(Uri.AbsolutePath) && !Uri.AbsolutePath.EndsWith("/") && !strAdditionalPath.StartsWith("/"))
            {
                strAdditionalPath = "/" + strAdditionalPath;
            }

            return Uri.AbsolutePath + strAdditionalPath;
        }

        /// <summary>
        /// Unlike GetLatestServerLogFiles this is not cached. A missing file does not throw here;
        /// File.GetLastWriteTime returns a fixed earliest file time instead.
        /// </summary>
        private List<Tuple<string, DateTime>> GetLogFiles()
        {
            // An explicit LogFile in the command takes precedence over the latest controller log
            // found in the web directory for this task.
            var strLogFile = !string.IsNullOrWhiteSpace(Command.LogFile) ? Command.LogFile : EnvironmentHelper.GetLatestControllerLogFile(Command.WebDirectory, Environment.TaskId);
            var tList = new List<Tuple<string, DateTime>>();
            if (string.IsNullOrWhiteSpace(strLogFile))
            {
                return tList;
            }

            foreach (var server in Environment.Servers)
            {
                var strServerLog = EnvironmentHelper.GetServerLogFilePath(strLogFile, server);
                tList.Add(new Tuple<string, DateTime>(strServerLog, File.GetLastWriteTime(strServerLog)));
            }

            return tList;
        }

        /// <summary>
        /// Uses double-checked locking on the static s_lock: a cache hit returns without locking,
        /// and a second lookup inside the lock stops parallel callers from parsing the same files
        /// twice.
        /// </summary>
        private List<Tuple<JSONServer, LogFile>> GetLatestServerLogFiles()
        {
            var strLogFile = !string.IsNullOrWhiteSpace(Command.LogFile) ? Command.LogFile : EnvironmentHelper.GetLatestControllerLogFile(Command.WebDirectory, Environment.TaskId);
            var tList = new List<Tuple<JSONServer, LogFile>>();
            if (string.IsNullOrWhiteSpace(strLogFile))
            {
                return tList;
            }

            // The returned list is shared by every caller during its one-second lifetime, so
            // callers must not modify it.
            var cache = MemoryCache.Default;
            var file = cache[CACHE_KEY] as List<Tuple<JSONServer, LogFile>>;

            if (file != null)
            {
                return file;
            }

            lock (s_lock)
            {
                file = cache[CACHE_KEY] as List<Tuple<JSONServer, LogFile>>;

                if (file != null)
                {
                    return file;
                }

                foreach (var server in Environment.Servers)
                {
                    var strServerLog = EnvironmentHelper.GetServerLogFilePath(strLogFile, server);
                    tList.Add(new Tuple<JSONServer, LogFile>(server, LogFile.Parse(strServerLog)));
                }

                // One second keeps a polling page and the several state checks within one request
                // on one parse, while still picking up new log lines quickly.
                var policy = new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(1) };
                cache.Set(CACHE_KEY, tList, policy);

                return tList;
            }
        }

        /// <summary>
        /// Fills a row template for one server; steps are blanked and their bar reset to zero once
        /// the server has succeeded or failed.
        /// </summary>
        private string GetServerContent(JSONServer server, LogFile logFile)
        {
            if (server == null)
            {
                return string.Empty;
            }

            var serverState = logFile.ServerState;
            var lastActionLogEntry = logFile.GetLastEntryByProgressType(ProgressType.Action);
            var lastStepLogEntry = logFile.GetLastEntryByProgressType(ProgressType.Step);

            var content = "                <tr>\r\n                    <td class=\"tablecell\">{server_name}</td>\r\n                    <td class=\"tablecell additional\">{server_type}</td>\r\n                    <td class=\"tablecell center\"><img class=\"icon\" src=\"{progress_icon}\" alt=\"\"/></td>\r\n                    <td class=\"tablecell center additional\">{server_log}</td>\r\n                    <td class=\"tablecell center\">{progress_action}</td>\r\n                    <td class=\"tablecell\">{porgress_action_text}<div class=\"{progress_state}\" style=\"width:{progress_action_procent}%\"/></td>\r\n                    <td class=\"tablecell center additional\">{progress_step}</td>\r\n                    <td class=\"tablecell additional\">{progress_step_text}<div class=\"{progress_state}\" style=\"width:{progress_step_procent}%\"/></td>\r\n                </tr>"
                .Replace("{server_name}", server.Name)
                .Replace("{server_type}", server.Type + (server.Master ? " (M)" : string.Empty))
                .Replace("{progress_icon}", GetIconByState(serverState));

            var log = string.Empty;
            if (logFile.HasEntries())
            {
                log = "<a href=\"{server_logurl}\"><img class=\"icon\" src=\"{logfile_icon}\" alt=\"\"/></a>";
                // The server name is URL-encoded into the query string that GetServerLogContent
                // receives as its name.
                log = log.Replace("{server_logurl}", LogAbsolutePath + "?Name=" + HttpUtility.UrlEncode(server.Name));
                log = log.Replace("{logfile_icon}", Images[IMAGE_LOGFILE]);
            }
            return content.Replace("{server_log}", log)
                .Replace("{progress_action}", lastActionLogEntry == null ? string.Empty : lastActionLogEntry.Progress.Summary)
                .Replace("{porgress_action_text}", lastActionLogEntry == null ? string.Empty : lastActionLogEntry.Message)
                .Replace("{progress_state}", GetStateStyleClass(serverState))
                .Replace("{progress_action_procent}", (lastActionLogEntry != null ? lastActionLogEntry.Progress.Percent.ToString("0.##") : null) ?? "0")
                .Replace("{progress_step}", lastStepLogEntry == null || serverState == ServerState.Success || serverState == ServerState.Failed ? string.Empty : lastStepLogEntry.Progress.Summary)
                .Replace("{progress_step_text}", lastStepLogEntry == null || serverState == ServerState.Success || serverState == ServerState.Failed ? string.Empty : lastStepLogEntry.Message)
                .Replace("{progress_state}", GetStateStyleClass(serverState))
                .Replace("{progress_step_procent}", serverState == ServerState.Success || serverState == ServerState.Failed ? "0" : (lastStepLogEntry != null ? lastStepLogEntry.Progress.Percent.ToString("0.##") : null) ?? "0");
        }

        /// <summary>
        /// Runs once from the constructor.
        /// </summary>
        private void PrepareStaticContent()
        {
            var dictImageTags = new Dictionary<string, string>
            {
                {IMAGE_ERROR, DataURIConverter.ConvertImageToDataURI("GalmeZo.Environment.HttpListener.Images.Error.svg")},
                {IMAGE_LOGFILE, DataURIConverter.ConvertImageToDataURI("GalmeZo.Environment.HttpListener.Images.LogFile.svg")},
                {IMAGE_LOGO, DataURIConverter.ConvertImageToDataURI("GalmeZo.Environment.HttpListener.Images.Logo.svg")},
                {IMAGE_OK, DataURIConverter.ConvertImageToDataURI("GalmeZo.Environment.HttpListener.Images.OK.svg")},
                {IMAGE_RUNNING, DataURIConverter.ConvertImageToDataURI("GalmeZo.Environment.HttpListener.Images.Running.gif")},
                {IMAGE_RUNNING_WITH_ERROR, DataURIConverter.ConvertImageToDataURI("GalmeZo.Environment.HttpListener.Images.RunningWithError.gif")},
                {IMAGE_WAITING, DataURIConverter.ConvertImageToDataURI("GalmeZo.Environment.HttpListener.Images.Waiting.svg")}
            };
            Images = dictImageTags;

            // The title is inserted after the first tag pass and then run through ReplaceTags
            // itself, because the title contains tags of its own.
            var strContentTitle = GetContentTitle(Environment.Operation);
            var strHmtlProgressPage = GetHtmlProgressPage();
            strHmtlProgressPage = ReplaceTags(strHmtlProgressPage);
            strHmtlProgressPage = strHmtlProgressPage.Replace("{ContentTitle}", ReplaceTags(strContentTitle));
            HtmlProgressPage = strHmtlProgressPage;
        }

        private string ReplaceTags(string strContent)
        {
            strContent = strContent.Replace("{Operation}", GetOperationText(Environment.Operation));
            strContent = strContent.Replace("{Environment}", string.IsNullOrWhiteSpace(Environment.Name) ? UNKNOWN_VALUE : Environment.Name);
            strContent = strContent.Replace("{Type}", string.IsNullOrWhiteSpace(Environment.Type) ? UNKNOWN_VALUE : Environment.Type);
            strContent = strContent.Replace("{Product}", string.IsNullOrWhiteSpace(Environment.Product) ? UNKNOWN_VALUE : Environment.Product);
            strContent = strContent.Replace("{Release}", string.IsNullOrWhiteSpace(Environment.Release) ? UNKNOWN_VALUE : Environment.Release);
            // Without a licence, {NextRelease} is left in the text unchanged.
            if (Licence != null)
            {
                strContent = strContent.Replace("{NextRelease}", string.IsNullOrWhiteSpace(Licence.Release) ? UNKNOWN_VALUE : Licence.Release);
            }
            strContent = strContent.Replace("{PollingURL}", ServersAbsolutePath);
            strContent = strContent.Replace("{HomeURL}", string.IsNullOrWhiteSpace(HomeURL) ? UNKNOWN_VALUE : HomeURL);
            strContent = strContent.Replace("{Logo}", Images[IMAGE_LOGO]);
            strContent = strContent.Replace("{GoOnlineURL}", GoOnlineAbsolutePath);
            strContent = strContent.Replace("{QuitURL}", QuitAbsolutePath);
            return strContent;
        }

        /// <summary>
        /// Version operations get a short title with the environment name; every other operation
        /// shows the product release range.
        /// </summary>
        private string GetContentTitle(string strEnvironmentOperation)
        {
            if (!string.IsNullOrEmpty(strEnvironmentOperation) && (strEnvironmentOperation.Equals("Load Environment Version", StringComparison.OrdinalIgnoreCase) || strEnvironmentOperation.Equals("Create Environment Version", StringComparison.OrdinalIgnoreCase)))
            {
                return "{Environment}: {Operation}";
            }

            return "{Operation} {Product}: {Release} › {NextRelease}";
        }

        /// <summary>
        /// A blank or unrecognised operation falls through to the default text.
        /// </summary>
        private string GetOperationText(string strEnvironmentOperation)
        {
            if (!string.IsNullOrEmpty(strEnvironmentOperation) && strEnvironmentOperation.Equals("Load Environment Version", StringComparison.OrdinalIgnoreCase))
            {
                return "Lädt Version";
            }

            if (!string.IsNullOrEmpty(strEnvironmentOperation) && strEnvironmentOperation.Equals("Create Environment Version", StringComparison.OrdinalIgnoreCase))
            {
                return "Erstellt Version";
            }

            return "Aktualisiert";
        }

        /// <summary>
        /// The template is an embedded resource of this assembly; a wrong resource name makes the
        /// constructor throw.
        /// </summary>
        private string GetHtmlProgressPage()
        {
            var objAssembly = Assembly.GetExecutingAssembly();
            const string strResource = "GalmeZo.Environment.HttpListener.Progress.html";
            using (var objHtmlStream = objAssembly.GetManifestResourceStream(strResource))
            {
                if (objHtmlStream == null)
                {
                    throw new Exception("Progess page not found.");
                }
                using (var objReader = new StreamReader(objHtmlStream))
                {
                    return objReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Failed and RunningWithErrors share the error style; any value that is not listed gets
        /// the waiting style.
        /// </summary>
        private static string GetStateStyleClass(ServerState state)
        {
            switch (state)
            {
                case ServerState.Running:
                    return "state_running";
                case ServerState.Success:
                    return "state_ok";
                case ServerState.Failed:
                case ServerState.RunningWithErrors:
                    return "state_error";
                default:
                    return "state_waiting";
            }
        }

        /// <summary>
        /// Unlike GetStateStyleClass, a state that is not listed throws instead of falling back.
        /// </summary>
        private string GetIconByState(ServerState state)
        {
            switch (state)
            {
                case ServerState.Waiting:
                    return Images[IMAGE_WAITING];
                case ServerState.Running:
                    return Images[IMAGE_RUNNING];
                case ServerState.Success:
                    return Images[IMAGE_OK];
                case ServerState.RunningWithErrors:
                    return Images[IMAGE_RUNNING_WITH_ERROR];
                case ServerState.Failed:
                    return Images[IMAGE_ERROR];
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }
        }

        #endregion

        /// <summary>
        /// Static, so the double-checked cache fill is serialised across all instances, matching
        /// the shared CACHE_KEY.
        /// </summary>
        private static readonly object s_lock = new object();
    }
}
