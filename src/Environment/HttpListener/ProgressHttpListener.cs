/*
 * Runs one process-wide HTTP listener that serves the progress pages of an environment run, with
 * all state kept in static fields. Start binds a URL, stores the run's objects, builds the
 * ProgressContent and starts a loop that hands each request to the thread pool. Process adds the
 * GalmeZo headers and picks content by path: server list, going online, quitting, a server log
 * download, or the full page. The status accessors need a successful Start first.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalmeZo.Common;
using GalmeZo.Environment.Common;
using GalmeZo.Output.JSON;

namespace GalmeZo.Environment.HttpListener
{
    public class ProgressHttpListener
    {
		private const string TEMPORARY_LISTEN_ADDRESSES = "/Temporary_Listen_Addresses/";

		private static System.Net.HttpListener	s_httpListener;
		private static ProgressContent			s_progressContent;
		private static Command					s_Command;
		private static IOutput					s_Output;
		private static JSONEnvironment			s_Environment;

		/// <summary>
		/// Set by /Quit, and by /GoOnline when the command uses server-based progress; never reset
		/// here.
		/// </summary>
		public static bool ForceQuit { get; private set; }

		/// <summary>
		/// Returns the browsable progress URL. If a listener is already running, its first prefix
		/// is returned and the new arguments are ignored. Each failed attempt discards its
		/// half-started listener, and only the third attempt's failure is thrown.
		/// </summary>
		public static string Start(Command command, IOutput output, JSONEnvironment environment, ILicence licence, string strPreferedURL, string strHomeURL)
		{
			if (command == null)
				throw new ArgumentNullException("command");

			if (output == null)
				throw new ArgumentNullException("output");

			if (environment == null)
				throw new ArgumentNullException("environment");

			if (string.IsNullOrWhiteSpace(environment.Name))
				throw new ArgumentException("No environment name specified.");

			if (string.IsNullOrWhiteSpace(environment.TaskId))
				throw new ArgumentException("No environment task id specified.");

			if (!System.IO.Directory.Exists(command.WebDirectory))
				throw new Exception("Web directory '" + command.WebDirectory + "' not found.");

			if ((s_httpListener != null) && s_httpListener.IsListening)
				return s_httpListener.Prefixes.FirstOrDefault();

			string strURL		= null;
			string strHostName	= null;
			string strHostPort	= null;

			// 1. Versuch
			if (!string.IsNullOrWhiteSpace(strPreferedURL))
			{
				try
				{
					Uri uri			= GetPreferedUri(strPreferedURL);
					strHostName		= uri.Host;
					string Scheme	= uri.Scheme;
					strHostPort		= uri.Port.ToString();
					// Binds on every host name ('+') with the preferred scheme, port and path; the
					// returned URL keeps the given authority.
					StartListener(Scheme + "://+:" + strHostPort + uri.AbsolutePath);
					strURL			= Scheme + "://" + uri.Authority + uri.AbsolutePath;
				}
				catch
				{
					if ((s_httpListener != null) && s_httpListener.IsListening)
					{
						s_httpListener.Stop();
						s_httpListener.Close();
					}
					s_httpListener = null;
				}
			}

			// 2. Versuch
			if (string.IsNullOrWhiteSpace(strURL))
			{
				// Falls back to the Temporary_Listen_Addresses prefix, which HTTP.sys on Windows
				// reserves by default for all users. The preferred scheme and port are kept here.
				try
				{
					// Temporary_Listen_Addresses
					string strScheme	= "http";
					strHostPort			= "80";
					if (!string.IsNullOrWhiteSpace(strPreferedURL))
					{
						Uri uri			= GetPreferedUri(strPreferedURL);
						strHostName		= uri.Host;
						strScheme		= uri.Scheme;
						strHostPort		= uri.Port.ToString();
						strURL			= EvaluateTemporaryURLWithPreferedURL(strScheme, strHostPort, uri);
					}
					else
					{
						strURL			= EvaluateTemporaryURLWithEnvironmentName(environment, strScheme, strHostPort);
						strHostName		= EvaluateHost();
					}
					StartListener(strURL);
				}
				catch
				{
					strURL = null;
					if ((s_httpListener != null) && s_httpListener.IsListening)
					{
						s_httpListener.Stop();
						s_httpListener.Close();
					}
					s_httpListener = null;
				}
			}

			// 3. Versuch mit http
			if (string.IsNullOrWhiteSpace(strURL))
			{
				// Repeats the fallback with http on port 80, the scheme and port of that default
				// reservation.
				try
				{
					// Temporary_Listen_Addresses
					string strScheme	= "http";
					strHostPort			= "80";
					if (!string.IsNullOrWhiteSpace(strPreferedURL))
					{
						Uri uri		= GetPreferedUri(strPreferedURL);
						strHostName = uri.Host;
						strURL		= EvaluateTemporaryURLWithPreferedURL(strScheme, strHostPort, uri);
					}
					else
					{
						strURL		= EvaluateTemporaryURLWithEnvironmentName(environment, strScheme, strHostPort);
						strHostName = EvaluateHost();
					}
					StartListener(strURL);
				}
				catch (Exception e)
				{
					if ((s_httpListener != null) && s_httpListener.IsListening)
					{
						s_httpListener.Stop();
						s_httpListener.Close();
					}
					s_httpListener = null;
					throw new Exception("Progresswebserver failed to start with URL '" + strURL + "'. Reason: " + e.Message);
				}
			}

			s_Command			= command;
			s_Output			= output;
			s_Environment		= environment;

			// Replaces the wildcard with the host name, for example '+:80' becomes 'srv', dropping
			// the port. A URL from the first attempt has no wildcard and passes unchanged.
			strURL				= strURL.Replace("+:" + strHostPort, strHostName).Replace("*:" + strHostPort, strHostName);
			s_progressContent	= new ProgressContent(command, environment, licence, new Uri(strURL), strHomeURL);

			// GetContext blocks until a request arrives. Errors are swallowed, and once Stop
			// closes the listener IsRunning turns false and the loop ends.
			Task.Factory.StartNew(
				() =>
				{
					while (IsRunning())
					{
						try
						{
							ThreadPool.QueueUserWorkItem(Process, s_httpListener.GetContext());
						}
						catch
						{
						}
					}
				});

			return strURL;
		}

		public static void Stop()
		{
			if (s_httpListener == null)
				return;

			s_httpListener.Stop();
			s_httpListener.Close();
			s_httpListener = null;
		}

		public static bool IsRunning()
		{
			return (s_httpListener != null) && s_httpListener.IsListening;
		}

		/// <summary>
		/// These accessors use s_progressContent, which exists only after Start has succeeded.
		/// </summary>
		public static void SetIsGoingOnline()
        {
			s_progressContent.IsGoingOnline = true;
		}

		public static bool AnyTaskStarted()
		{
			return s_progressContent.AnyServerStarted();
		}

		public static bool AllTaskFinished()
		{
			return s_progressContent.AreAllServersFinished();
		}

		public static bool AllTaskFinishedSuccessfully()
		{
			return s_progressContent.AreAllServersFinishedSuccessfully();
		}

		public static DateTime LatestTaskActivity()
        {
			return s_progressContent.GetLatestServerActivity();
		}

		/// <summary>
		/// Turns the host's dot-separated parts into path segments; for example, host a.b.c with
		/// path /p/ gives .../Temporary_Listen_Addresses/a/b/c/p/.
		/// </summary>
		private static string EvaluateTemporaryURLWithPreferedURL(string strScheme, string strPort, Uri uri)
		{
			return strScheme + "://+:" + strPort + TEMPORARY_LISTEN_ADDRESSES + string.Join("/", uri.Host.Split('.')) + uri.AbsolutePath;
		}

		private static string EvaluateTemporaryURLWithEnvironmentName(JSONEnvironment environment, string strScheme, string strPort)
		{
			return strScheme + "://+:" + strPort + "/Temporary_Listen_Addresses/Progress/" + environment.Name + "/";
		}

		/// <summary>
		/// Falls back to 'localhost' when DNS resolution fails.
		/// </summary>
		private static string EvaluateHost()
        {
			try
			{
				string strHostName = System.Net.Dns.GetHostEntry("localhost").HostName;
				return strHostName;
			}
			catch
			{
				// We don't care about errors
			}
			return "localhost";
		}

		/// <summary>
		/// HttpListener prefixes must end with '/'. An invalid URL throws here, and Start's
		/// attempts catch it.
		/// </summary>
		private static Uri GetPreferedUri(string strPreferedURL)
        {
			strPreferedURL = strPreferedURL.EndsWith("/") ? strPreferedURL : (strPreferedURL + "/");
			return new Uri(strPreferedURL);
		}

		private static void StartListener(string strURL)
        {
			s_httpListener = new System.Net.HttpListener();
			s_httpListener.Prefixes.Add(strURL);
			s_httpListener.Start();
		}

		private static void Process(object obj)
		{
			var context = obj as HttpListenerContext;
			if (context == null)
				return;

			try
			{
				var response = context.Response;
				CreateGalmeZoResponseHeaders(response);
				var strContent = GetResponseContent(context);
				WriteResponse(strContent, response);
			}
			catch (ObjectDisposedException)
			{
				// If the platform doesn't support cancellation of asynchronous accepts.
			}
		}

		private static void CreateGalmeZoResponseHeaders(HttpListenerResponse response)
		{
			response.AddHeader("GalmeZo-Operation", string.IsNullOrWhiteSpace(s_Environment.Operation) ? "Unknown" : s_Environment.Operation);
			response.AddHeader("GalmeZo-TaskId", string.IsNullOrWhiteSpace(s_Environment.TaskId) ? "Unknown" : s_Environment.TaskId);
			response.AddHeader("GalmeZo-Origin", "GalmeZo.exe");
		}

		/// <summary>
		/// Null or empty content leaves the body unwritten. Write errors, such as a client that
		/// disconnected, are ignored.
		/// </summary>
		private static void WriteResponse(string strResponseContent, HttpListenerResponse response)
		{
			try
			{
				if (!string.IsNullOrEmpty(strResponseContent))
				{
					var buffer = System.Text.Encoding.UTF8.GetBytes(strResponseContent);
					response.ContentLength64 = buffer.Length;

					using (var output = response.OutputStream)
					{
						output.Write(buffer, 0, buffer.Length);
					}
				}
			}
			catch
			{
				// We don't care about errors
			}
		}

		/// <summary>
		/// Routes by the end of the local path, case-sensitively and in the order checked, so
		/// /x/Servers also counts as /Servers. Errors become a text reason in place of the page.
		/// </summary>
		private static string GetResponseContent(HttpListenerContext context)
		{
			context.Response.ContentType = "text/html";
			string content;

			try
			{
				if (IsRoute(context, "/Servers"))
				{
					content = s_progressContent.GetServersContent();
				}
				else if (IsRoute(context, "/GoOnline"))
				{
					try
					{
						s_progressContent.SetMessage("Die Server der Umgebung '" + s_Environment.Name + "' gehen online. Bitte warten...", false);

						// The clone carries the task's latest controller log, or null if none
						// exists, without changing s_Command.
						var		command							= s_Command.Clone();
								command.LogFile					= GalmeZo.Environment.Common.EnvironmentHelper.GetLatestControllerLogFile(s_Command.WebDirectory, s_Environment.TaskId);

								SetIsGoingOnline();
						if		(s_Command.ServerBasedProgress)
						{
							ForceQuit						= true;
						}

						var env								= new EnvironmentManager(command, s_Output);
								env.TakeWebserverOnOrOffline(s_Environment, true);
					}
					catch (Exception ex)
					{
						s_Output.Print(OutputLevel.Error, ex.Message);
						s_progressContent.SetMessage(ex.Message, true);
					}

					content = s_progressContent.GetServersContent();
				}
				else if (IsRoute(context, "/Quit"))
				{
					try
					{
						if (s_progressContent.IsOrWasWebOffline())
						{
							s_progressContent.SetMessage("Die Umgebung '" + s_Environment.Name + "' bleibt offline und die Fortschrittsanzeige wird beendet. Bitte warten...", false);
						}
						else
						{
							s_progressContent.SetMessage("Die Fortschrittsanzeige wird beendet. Bitte warten...", false);
						}
						ForceQuit							= true;
					}
					catch (Exception ex)
					{
						s_Output.Print(OutputLevel.Error, ex.Message);
						s_progressContent.SetMessage(ex.Message, true);
					}

					content = s_progressContent.GetServersContent();
				}
				else if (IsRoute(context, "/Serverlog"))
				{
					// Without a query or a Name key (matched ignoring case), the method returns
					// null and nothing is written.
					var queryString		= context.Request.Url.Query;
					if (string.IsNullOrWhiteSpace(queryString))
					{
						return null;
					}

					var query			= System.Web.HttpUtility.ParseQueryString(queryString);
					if (!query.HasKeys())
					{
						return null;
					}

					var key				= query.AllKeys.FirstOrDefault(k => k.Equals("Name", StringComparison.InvariantCultureIgnoreCase));
					if (string.IsNullOrWhiteSpace(key))
					{
						return null;
					}

					var strServerName	= query[key];
					// The log is looked up with the raw name; only the download file name is
					// sanitized, so Name=Web/1 is sent as Web_1.log.
					content				= s_progressContent.GetServerLogContent(strServerName);
					// Entferne ungültige Zeichen im Dateinamen
					foreach (var c in System.IO.Path.GetInvalidFileNameChars()) 
					{
						strServerName		= strServerName?.Replace(c, '_');
					}
					foreach (var c in System.IO.Path.GetInvalidPathChars()) 
					{
						strServerName		= strServerName?.Replace(c, '_');
					}
					var fileName		= strServerName + ".log";

					context.Response.ContentType = "application/octet-stream";
					context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
				}
				else
				{
					content				= s_progressContent.GetFullContent();
				}
			}
			catch (Exception e)
			{
				content					= "Content not available. Reason: " + e.Message;
			}

			return content;
		}

		private static bool IsRoute(HttpListenerContext context, string strPath)
		{
			return context.Request.Url.LocalPath.EndsWith(strPath);
		}
	}
}
