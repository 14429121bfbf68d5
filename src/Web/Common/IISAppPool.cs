/*
 * Controls the IIS application pool that serves the configured web directory by running appcmd.exe
 * and reading its XML or text output. Start and Stop first map the directory to a virtual
 * directory, then to an app name, then to a pool name. They read the pool's startup or shutdown
 * time limit and return early if the pool is already in the target state or WhatIf is set.
 * Otherwise they issue the command and poll the pool state once a second until it changes or the
 * limit plus 30 seconds passes. Stop then kills the worker processes appcmd still lists for the
 * pool, and Restart is Stop followed by Start.
 */
namespace GalmeZo.Web.Common {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml.Linq;

	using Microsoft.Web.Administration;

	using XAPI = GalmeZo.Common;

	/// <summary>
	/// Represents the IIS application pool.
	/// </summary>
	public class IISAppPool {
		/// <summary>
		/// Initializes a new instance of the <see cref="GalmeZo.Web.Common.IISAppPool"/> class.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="output">The output.</param>
		/// <exception cref="System.ArgumentNullException">
		/// command
		/// or
		/// output
		/// </exception>
		public IISAppPool(XAPI.Command command, XAPI.IOutput output) {
			// Both dependencies are required: Command supplies WebDirectory and WhatIf, and Output
			// receives every message.
			if(command == null) {
				throw(new ArgumentNullException("command"));
			}
			if(output == null) {
				throw(new ArgumentNullException("output"));
			}
			Command = command;
			Output = output;
		}

		/// <summary>
		/// Grace period added on top of the pool's own limit before polling gives up; a 90-second
		/// limit means polling for up to 120 seconds.
		/// </summary>
		private const int ADDITIONAL_LIMIT_SECONDS = 30;
		/// <summary>
		/// Pause in milliseconds between state polls.
		/// </summary>
		private const int THREAD_DELAY = 1000;
		/// <summary>
		/// Kept unexpanded; each use expands %systemroot% at call time through
		/// Environment.ExpandEnvironmentVariables.
		/// </summary>
		private static readonly string APPCMD = Path.Combine("%systemroot%", "system32", "inetsrv", "appcmd.exe");

		private XAPI.Command Command { get; }

		private XAPI.IOutput Output { get; }

		/// <summary>
		/// Starts the application pool.
		/// </summary>
		public void Start() {
			// A blank or nonexistent web directory makes the method return without printing
			// anything.
			if(
				string.IsNullOrWhiteSpace(Command.WebDirectory)
				|| (!Directory.Exists(Command.WebDirectory))
			) {
				return;
			}

			// No query can run without appcmd, so the method only warns and returns.
			if(!ExistsAppCmd()) {
				Output.Print(XAPI.OutputLevel.Warning, $@"'{Environment.ExpandEnvironmentVariables(APPCMD)}' not found.");
				return;
			}

			Output.Print(XAPI.OutputLevel.Trace, $@"Getting application pool name of the web directory '{Command.WebDirectory}'...");
			// Exceptions from name resolution are rethrown wrapped by GetApplicationPoolName and
			// are not caught here, so they leave Start.
			var applicationPoolName = GetApplicationPoolName(Command.WebDirectory);
			if(!string.IsNullOrWhiteSpace(applicationPoolName)) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Resolved application pool name '{applicationPoolName}' for the web directory '{Command.WebDirectory}'.");
			}
			else {
				Output.Print(XAPI.OutputLevel.Warning, $@"No application pool for the web directory '{Command.WebDirectory}' found.");
				return;
			}
			// Falls back to 90 seconds on a failed lookup; if the attribute is missing from
			// appcmd's text, the limit is TimeSpan.Zero and only the 30-second grace remains for
			// the wait.
			var startupLimit = GetStartupLimit(applicationPoolName);

			// Only Started returns early; Starting, Stopping, Stopped and Unknown all go on to the
			// start command.
			var state = GetApplicationPoolState(applicationPoolName);
			if(state == ObjectState.Started) {
				// Already started.
				Output.Print(XAPI.OutputLevel.Info, $@"The application pool '{applicationPoolName}' is already started.");
				return;
			}

			// WhatIf runs every lookup and reports the planned action but issues no start command.
			if(Command.WhatIf) {
				Output.Print(XAPI.OutputLevel.Info, $@"Would start the application pool name '{applicationPoolName}' for the web directory '{Command.WebDirectory}' (Startup time limit: {startupLimit}).");
				return;
			}
			Output.Print(XAPI.OutputLevel.Trace, $@"Try to start the application pool '{applicationPoolName}' (Startup time limit: {startupLimit})...");
			// The appcmd process is launched without waiting for it to exit, so the state read
			// right after may still show the old state; the loop below allows for that.
			StartApplicationPool(applicationPoolName);
			state = GetApplicationPoolState(applicationPoolName);
			var limit = DateTime.Now;
			limit = limit.Add(startupLimit);
			var endTime = limit.AddSeconds(ADDITIONAL_LIMIT_SECONDS);
			// With a 90-second startup limit, polling runs until Started or until now plus 90 plus
			// 30 seconds, sleeping one second between reads.
			while((DateTime.Now < endTime) && (state != ObjectState.Started)) {
				state = GetApplicationPoolState(applicationPoolName);
				if(state == ObjectState.Started) {
					break;
				}
				Thread.Sleep(THREAD_DELAY);
			}
			// A final read after the loop decides the logged outcome; a pool that did not start
			// produces only a warning, not an exception.
			state = GetApplicationPoolState(applicationPoolName);
			if(state == ObjectState.Started) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Started application pool '{applicationPoolName}' successfully.");
			}
			else {
				Output.Print(XAPI.OutputLevel.Warning, $@"Failed to start the application pool '{applicationPoolName}'.");
			}
		}

		/// <summary>
		/// Stops the application pool.
		/// </summary>
		public void Stop() {
			if(
				string.IsNullOrWhiteSpace(Command.WebDirectory)
				|| (!Directory.Exists(Command.WebDirectory))
			) {
				return;
			}

			if(!ExistsAppCmd()) {
				Output.Print(XAPI.OutputLevel.Warning, $@"'{Environment.ExpandEnvironmentVariables(APPCMD)}' not found.");
				return;
			}

			Output.Print(XAPI.OutputLevel.Trace, $@"Getting application pool name of the web directory '{Command.WebDirectory}'...");
			var applicationPoolName = GetApplicationPoolName(Command.WebDirectory);
			if(!string.IsNullOrWhiteSpace(applicationPoolName)) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Resolved application pool name '{applicationPoolName}' for the web directory '{Command.WebDirectory}'.");
			}
			else {
				Output.Print(XAPI.OutputLevel.Warning, $@"No application pool for the web directory '{Command.WebDirectory}' found.");
				return;
			}
			// Same fallback rules as the startup limit: 90 seconds on failure, zero when the
			// attribute is absent.
			var shutdownLimit = GetShutdownTimeLimit(applicationPoolName);

			var state = GetApplicationPoolState(applicationPoolName);
			// Only Stopped returns early, and in that case no worker processes are killed either.
			if(state == ObjectState.Stopped) {
				// Already stopped.
				Output.Print(XAPI.OutputLevel.Info, $@"The application pool '{applicationPoolName}' is already stopped.");
				return;
			}

			if(Command.WhatIf) {
				Output.Print(XAPI.OutputLevel.Info, $@"Would stop the application pool name '{applicationPoolName}' for the web directory '{Command.WebDirectory}' (Shutdown time limit: {shutdownLimit}).");
				return;
			}
			Output.Print(XAPI.OutputLevel.Trace, $@"Try to stop the application pool '{applicationPoolName}' (Shutdown time limit: {shutdownLimit})...");
			// As with start, the command is not awaited and the loop below polls for the Stopped
			// state.
			StopApplicationPool(applicationPoolName);
			state = GetApplicationPoolState(applicationPoolName);
			var limit = DateTime.Now;
			limit = limit.Add(shutdownLimit);
			var endTime = limit.AddSeconds(ADDITIONAL_LIMIT_SECONDS);
			while((DateTime.Now < endTime) && (state != ObjectState.Stopped)) {
				state = GetApplicationPoolState(applicationPoolName);
				if(state == ObjectState.Stopped) {
					break;
				}
				Thread.Sleep(THREAD_DELAY);
			}
			state = GetApplicationPoolState(applicationPoolName);
			if(state == ObjectState.Stopped) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Stopped application pool '{applicationPoolName}' successfully.");
			}
			else {
				Output.Print(XAPI.OutputLevel.Warning, $@"Failed to stop the application pool '{applicationPoolName}'.");
			}
			// Runs whether or not the stop succeeded, and kills every process appcmd still lists
			// as a worker of this pool.
			var workers = GetAppPoolWorkers(applicationPoolName);
			if(
				(workers != null)
				&& workers.Any()
			) {
				foreach(var worker in workers) {
					Output.Print(XAPI.OutputLevel.Trace, $@"Killing worker '{worker}' of application pool '{applicationPoolName}'...");
					// A failed kill is logged as a warning and the loop goes on to the next
					// worker.
					try {
						KillWorker(worker, applicationPoolName);
						Output.Print(XAPI.OutputLevel.Info, $@"Worker '{worker}' of application pool '{applicationPoolName}' killed.");
					}
					catch(Exception e) {
						Output.Print(XAPI.OutputLevel.Warning, $@"Failed to kill worker '{worker}' of application pool '{applicationPoolName}'. Reason: {e.Message}");
					}
				}
			}
		}

		/// <summary>
		/// Restarts the application pool.
		/// </summary>
		public void Restart() {
			// Start runs even when Stop returned early, for example because the pool was already
			// stopped.
			Stop();
			Start();
		}

		/// <summary>
		/// Two appcmd queries resolve the name: GetAppName maps the directory to an app, then the
		/// APP listing maps that app to its pool. A blank directory, an unmatched directory or an
		/// app without an APPPOOL.NAME attribute gives null.
		/// </summary>
		private string GetApplicationPoolName(string strWebDirectory) {
			if(
				string.IsNullOrWhiteSpace(strWebDirectory)
			) {
				return(null);
			}

			try {
				var appName = GetAppName(strWebDirectory);
				if(string.IsNullOrWhiteSpace(appName)) {
					return(null);
				}

				var info = CreateAppCmdProcess(@"list app /xml");
				info.Start();
				var appElement = XDocument
					.Parse(info.StandardOutput.ReadToEnd())
					.Descendants("APP")
					.FirstOrDefault(e => e.Attributes().Any(a => (a.Name.LocalName.Equals("APP.NAME", StringComparison.OrdinalIgnoreCase)) && (a.Value.Equals(appName, StringComparison.OrdinalIgnoreCase))));
				// Attribute names are compared case-insensitively by local name, and the first
				// matching APP element wins.
				return(appElement?.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals("APPPOOL.NAME", StringComparison.OrdinalIgnoreCase))?.Value);
			}
			catch(Exception e) {
				// Any failure, including one GetAppName already wrapped, is wrapped again with
				// this message.
				throw(new Exception($@"Failed to resolve application pool for the web '{strWebDirectory}'. Reason: {e.Message}", e));
			}
		}

		/// <summary>
		/// Returns the APP.NAME of the first VDIR whose physicalPath equals the directory, ignoring
		/// case and a single trailing separator, or null when none matches.
		/// </summary>
		private static string GetAppName(string strWebDirectory) {
			string appName = null;
			try {
				var info = CreateAppCmdProcess(@"list vdir /xml");
				info.Start();
				var data = info.StandardOutput.ReadToEnd();
				// Builds the other spelling of the path so a vdir matches with or without a
				// trailing separator. For example, "C:\web\site" also tries "C:\web\site\", and
				// "C:\web\site\" also tries "C:\web\site".
				var directory = strWebDirectory.EndsWith(Path.DirectorySeparatorChar) ? strWebDirectory.Substring(0, strWebDirectory.Length - 1) : strWebDirectory + Path.DirectorySeparatorChar;
				// Paths are compared as text only, so a relative path or a differently spelled
				// path to the same folder will not match.
				var virtualApp = XDocument
					.Parse(data)
					.Descendants("VDIR")
					.FirstOrDefault(e => e.Attributes().Any(a => (a.Name.LocalName.Equals("physicalPath", StringComparison.OrdinalIgnoreCase)) && ((a.Value.Equals(strWebDirectory, StringComparison.OrdinalIgnoreCase)) || (a.Value.Equals(directory, StringComparison.OrdinalIgnoreCase)))));
				if(virtualApp != null) {
					appName = virtualApp.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals("APP.NAME", StringComparison.OrdinalIgnoreCase))?.Value;
				}
			}
			catch(Exception e) {
				throw(new Exception($@"Failed to resolve application name for the web '{strWebDirectory}'. Reason: {e.Message}", e));
			}
			return(appName);
		}

		/// <summary>
		/// Returns Unknown for a blank name, for a pool absent from the listing, and for any
		/// failure, which is traced rather than thrown.
		/// </summary>
		private ObjectState GetApplicationPoolState(string strApplicationPoolName) {
			if(
				string.IsNullOrWhiteSpace(strApplicationPoolName)
			) {
				return(ObjectState.Unknown);
			}
			try {
				var info = CreateAppCmdProcess(@"list apppool /xml");
				info.Start();
				var appPoolElement = XDocument
					.Parse(info.StandardOutput.ReadToEnd())
					.Descendants("APPPOOL")
					.FirstOrDefault(e => e.Attributes().Any(a => (a.Name.LocalName.Equals("APPPOOL.NAME", StringComparison.OrdinalIgnoreCase)) && (a.Value.Equals(strApplicationPoolName, StringComparison.OrdinalIgnoreCase))));
				if(appPoolElement != null) {
					// The TryParse result is ignored, so a missing or unrecognized state attribute
					// leaves state at default(ObjectState).
					Enum.TryParse(appPoolElement.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals("state", StringComparison.OrdinalIgnoreCase))?.Value, out ObjectState state);
					return(state);
				}
				return(ObjectState.Unknown);
			}
			catch(Exception e) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Failed to get state of the application pool '{strApplicationPoolName}'. Reason: {e.GetType()}: {e.Message}");
				return(ObjectState.Unknown);
			}
		}

		/// <summary>
		/// Returns the process IDs in WP.NAME of each worker whose APPPOOL.NAME matches the pool,
		/// or an empty list for a blank name or on failure.
		/// </summary>
		private List<int> GetAppPoolWorkers(string strApplicationPoolName) {
			var workers = new List<int>();
			if(string.IsNullOrWhiteSpace(strApplicationPoolName)) {
				return(workers);
			}
			try {
				var info = CreateAppCmdProcess(@"list wp /xml");
				info.Start();
				// A missing or non-numeric WP.NAME makes int.Parse throw, and the catch then
				// returns an empty list for the whole pool.
				return(XDocument
					.Parse(info.StandardOutput.ReadToEnd())
					.Descendants("WP")
					.Where(e => e.Attributes().Any(a => (a.Name.LocalName.Equals("APPPOOL.NAME", StringComparison.OrdinalIgnoreCase)) && (a.Value.Equals(strApplicationPoolName, StringComparison.OrdinalIgnoreCase))))
					.ToList()
					.Select(e => int.Parse((e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals("WP.NAME", StringComparison.OrdinalIgnoreCase)))?.Value ?? string.Empty))
					.ToList()
				);
			}
			catch(Exception e) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Failed to get worker for the application pool '{strApplicationPoolName}'. Reason: {e.Message}");
			}
			return(workers);
		}

		/// <summary>
		/// Uses 90 seconds for a blank name or a failed lookup; a successful lookup can still
		/// return zero.
		/// </summary>
		private TimeSpan GetStartupLimit(string strApplicationPoolName) {
			if(string.IsNullOrWhiteSpace(strApplicationPoolName)) {
				return(TimeSpan.FromSeconds(90));
			}
			try {
				return(GetAppPoolTimeLimit(strApplicationPoolName, "startupTimeLimit"));
			}
			catch(Exception e) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Failed to get startup limit for the application pool '{strApplicationPoolName}'. Reason: {e.GetType()}: {e.Message}");
				return(TimeSpan.FromSeconds(90));
			}
		}

		private TimeSpan GetShutdownTimeLimit(string strApplicationPoolName) {
			if(string.IsNullOrWhiteSpace(strApplicationPoolName)) {
				return(TimeSpan.FromSeconds(90));
			}
			try {
				return(GetAppPoolTimeLimit(strApplicationPoolName, "shutdownTimeLimit"));
			}
			catch(Exception e) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Failed get the shutdown limit for the application pool '{strApplicationPoolName}'. Reason: {e.GetType()}: {e.Message}");
				return(TimeSpan.FromSeconds(90));
			}
		}

		/// <summary>
		/// Double quotes are removed so the name stays a single quoted argument; a failure to
		/// launch is only traced, and the caller sees the outcome through polling.
		/// </summary>
		private void StartApplicationPool(string strApplicationPoolName) {
			if(string.IsNullOrWhiteSpace(strApplicationPoolName)) {
				return;
			}
			try {
				var info = CreateAppCmdProcess($@"start apppool ""{strApplicationPoolName.Replace("\"", string.Empty)}""");
				info.Start();
			}
			catch(Exception e) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Failed to start the application pool '{strApplicationPoolName}'. Reason: {e.GetType()}: {e.Message}");
			}
		}

		private void StopApplicationPool(string strApplicationPoolName) {
			if(string.IsNullOrWhiteSpace(strApplicationPoolName)) {
				return;
			}
			try {
				var info = CreateAppCmdProcess($@"stop apppool ""{strApplicationPoolName.Replace("\"", string.Empty)}""");
				info.Start();
			}
			catch(Exception e) {
				Output.Print(XAPI.OutputLevel.Trace, $@"Failed to stop the application pool '{strApplicationPoolName}'. Reason: {e.GetType()}: {e.Message}");
			}
		}

		/// <summary>
		/// Wraps any failure, such as the process having already exited, with the process ID and
		/// pool name; Stop catches it and logs a warning.
		/// </summary>
		private void KillWorker(int nWorker, string strApplicationPoolName) {
			try {
				Process.GetProcessById(nWorker).Kill();
			}
			catch(Exception e) {
				throw(new Exception($@"Failed to kill worker {nWorker} of the application pool '{strApplicationPoolName}'. Reason: {e.Message}", e));
			}
		}

		/// <summary>
		/// Reads the pool's full text listing and extracts the named value; for example,
		/// startupTimeLimit:"00:01:30" parses to 90 seconds. The pattern allows an optional day
		/// count before a dot, then exactly two digits each for hours, minutes and seconds, and no
		/// match gives TimeSpan.Zero.
		/// </summary>
		private static TimeSpan GetAppPoolTimeLimit(string strAppPoolName, string strElement) {
			// A blank attribute name throws, and both callers turn that exception into the
			// 90-second fallback.
			if(string.IsNullOrWhiteSpace(strElement)) {
				throw(new Exception(nameof(strElement)));
			}
			var info = CreateAppCmdProcess($@"list apppool ""{strAppPoolName?.Replace("\"", string.Empty)}"" /text:*");
			info.Start();
			var result = info.StandardOutput.ReadToEnd();
			if(!string.IsNullOrWhiteSpace(result)) {
				var m = Regex.Match(result, strElement + @":""(?<timespan>((?<days>\d+)[.])?(?<hours>\d){2}:(?<minutes>\d){2}:(?<seconds>\d){2})""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
				if(m.Success) {
					return(TimeSpan.Parse(m.Groups["timespan"].Value));
				}
			}
			return(default(TimeSpan));
		}

		/// <summary>
		/// Builds the process but does not start it; callers call Start and read StandardOutput.
		/// Redirection requires UseShellExecute to be false.
		/// </summary>
		private static Process CreateAppCmdProcess(string strSubCommand) {
			if(string.IsNullOrWhiteSpace(strSubCommand)) {
				throw(new ArgumentNullException(nameof(strSubCommand)));
			}
			return(new Process() {
				StartInfo = {
					FileName = Environment.ExpandEnvironmentVariables(APPCMD),
					Arguments = strSubCommand.Trim(),
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				}
			});
		}

		/// <summary>
		/// Start and Stop call this check before running any query.
		/// </summary>
		private bool ExistsAppCmd() {
			return(File.Exists(Environment.ExpandEnvironmentVariables(APPCMD)));
		}
	}
}
