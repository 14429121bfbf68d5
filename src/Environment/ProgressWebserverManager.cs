/*
 * Runs the progress web server for an environment import and blocks until it may stop. The
 * environment is loaded and validated, database servers flagged to keep their database are dropped
 * and the storage server is appended, then the listener starts with an optional licence and the
 * home URL. Unless WhatIf is set, the calling thread then polls either task state on the listener
 * or the web site's online state, using the configurable tries and timeouts, before the listener
 * is stopped.
 */
using GalmeZo.Common;
using GalmeZo.Environment.Common;
using GalmeZo.Environment.HttpListener;
using GalmeZo.License;
using GalmeZo.Output.JSON;
using GalmeZo.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GalmeZo.Environment
{
    public class ProgressWebserverManager
    {
        /// <summary>
        /// Defaults in milliseconds: the pre-run polls 5 times at 10 s (up to 50 s), checks repeat
        /// every 3 s, the finish pause is 5 s, and 6 × 60 × 60 × 1000 = 21,600,000 ms allows six
        /// hours without task activity.
        /// </summary>
        private const int PRERUN_TRIES   = 5;
        private const int PRERUN_TIMEOUT = 10000;
        private const int CHECK_TIMEOUT  = 3000;
        private const int FINISH_TIMEOUT = 5000;
        private const int LAST_SERVER_ACTIVITY = 6 * 60 * 60 * 1000;

        public int PreRunTries { get; set; } = PRERUN_TRIES;
        public int PreRunTimeout { get; set; } = PRERUN_TIMEOUT;
        public int CheckTimeout { get; set; } = CHECK_TIMEOUT;
        public int FinishTimeout { get; set; } = FINISH_TIMEOUT;
        public int WaitingForActivity { get; set; } = LAST_SERVER_ACTIVITY;

        private Command Command { get; }
        private IOutput Output { get; }

        public ProgressWebserverManager(Command command, IOutput output)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            if (output == null)
                throw new ArgumentNullException("output");

            Command = command;
            Output = output;
        }

        public void StartProgressWebserver(string strInput, string strLicenceInput, string strHomeURL, string strPreferedURL)
        {
            JSONEnvironment environment = EnvironmentHelper.GetEnvironment(strInput, Command);
            EnvironmentHelper.Validate(environment);

            List<JSONServer> lstServersFromZip = new List<JSONServer>(environment.Servers);

            // Keeps every non-database server and only those database servers whose KeepDatabase
            // is false.
            lstServersFromZip = lstServersFromZip.Where(s => s.ServerType != ServerType.Database || (s.ServerType == ServerType.Database && !s.KeepDatabase)).ToList();
            JSONServer infoServer = EnvironmentHelper.GetStorageServer(Command, environment);
            if (infoServer != null)
                lstServersFromZip.Add(infoServer);

            environment.Servers = lstServersFromZip.ToArray();

            LicenceManager licenceManager = new LicenceManager(Command, Output);

            // Handle the licence integration for the progress page we keep in this way a backup, also a customer is able to 
            // check the download live, without need a licence or to wait for the import
            ILicence licenceInfo = null;
            // Without an explicit licence path, newlicence.json in the working directory is used
            // if present; otherwise licenceInfo stays null and the listener starts without a
            // licence.
            if (string.IsNullOrWhiteSpace(strLicenceInput))
            {
                // If a licence is already provided, go on
                string strNewLicensePath = Path.Combine(Command.WorkingDirectory, "newlicence.json");
                if (File.Exists(strNewLicensePath))
                    licenceInfo = licenceManager.GetLicence(strNewLicensePath);
            }
            else
                licenceInfo = licenceManager.GetLicence(strLicenceInput); // Get the licence infos

            // At least a home folder is required
            if (string.IsNullOrWhiteSpace(strHomeURL))
                throw new Exception("No home url specified.");
            if (!Uri.IsWellFormedUriString(strHomeURL, UriKind.Absolute))
                throw new Exception("Home url '" + strHomeURL + "' isn't a well formed absolute uri.");

            // Initialize the web manager
            WebManager webManager = new WebManager(Command, Output);

            // Start in background
            string strEndPoint = ProgressHttpListener.Start(Command, Output, environment, licenceInfo, strPreferedURL, strHomeURL);
            Output.Print(strEndPoint);

            // Stop while webserver is running
            if (!Command.WhatIf)
            {
                // Both waits block this thread and Stop below runs only after they return; with
                // WhatIf the listener is stopped right after it was started.
                if (Command.ServerBasedProgress)
                    CheckServerActivity();
                else
                    CheckOfflineState(webManager);
            }

            // End webserver
            ProgressHttpListener.Stop();
        }

        public bool IsRunning()
        {
            return ProgressHttpListener.IsRunning();
        }

        /// <summary>
        /// Waits up to PreRunTries × PreRunTimeout for a task to start, then polls CanGoOnline
        /// every CheckTimeout; unlike CheckOfflineState, this loop also ends once the latest task
        /// activity is older than WaitingForActivity.
        /// </summary>
        private void CheckServerActivity()
        {
            // Pre-run
            for (int n = PreRunTries; n > 0; n--)
            {
                if (ProgressHttpListener.ForceQuit || ProgressHttpListener.AnyTaskStarted())
                    break;
                Thread.Sleep(PreRunTimeout);
            }

            bool anyTaskStated = ProgressHttpListener.AnyTaskStarted();

            // Check offline state
            while (!CanGoOnline())
            {
                // Entering the loop body means at least one poll happened, which is enough to
                // trigger the final FinishTimeout pause.
                anyTaskStated = true;
                Thread.Sleep(CheckTimeout);

                if (ProgressHttpListener.LatestTaskActivity().AddMilliseconds(WaitingForActivity) < DateTime.Now)
                    break; // has no activity since 6 hours
            }

            if (anyTaskStated && !ProgressHttpListener.ForceQuit)
            {
                // Wait if was online
                Thread.Sleep(FinishTimeout);
            }
        }

        /// <summary>
        /// Checks run in order: ForceQuit wins over everything, unfinished tasks always keep the
        /// site offline, then MaintenanceMode decides; for example "GoOnlineOnSuccess" with one
        /// failed task returns false, as does any unrecognised mode value.
        /// </summary>
        private bool CanGoOnline()
        {
            // immediately go online
            if (ProgressHttpListener.ForceQuit)
                return true;

            // Keep offline while not all tasks finished
            if (!ProgressHttpListener.AllTaskFinished())
                return false;

            // Do not go online state
            if (Command.MaintenanceMode.Equals("KeepOffline", StringComparison.OrdinalIgnoreCase))
                return false;

            // Allow GoOnline state
            if (Command.MaintenanceMode.Equals("GoAlwaysOnline", StringComparison.OrdinalIgnoreCase))
                return true;

            if (Command.MaintenanceMode.Equals("GoOnlineOnSuccess", StringComparison.OrdinalIgnoreCase)
                && ProgressHttpListener.AllTaskFinishedSuccessfully())
                return true;

            return false;
        }

        /// <summary>
        /// The pre-run ends early as soon as the web site reports offline or ForceQuit is set; the
        /// main loop then polls every CheckTimeout until the site is online again or ForceQuit is
        /// set, with no inactivity limit.
        /// </summary>
        private void CheckOfflineState(WebManager webManager)
        {
            // Pre-run
            for (int n = PreRunTries; n > 0; n--)
            {
                if (ProgressHttpListener.ForceQuit ||!webManager.IsWebOnline())
                    break;
                Thread.Sleep(PreRunTimeout);
            }

            bool anyTaskStated = ProgressHttpListener.AnyTaskStarted();

            // Check offline state
            while (!ProgressHttpListener.ForceQuit && !webManager.IsWebOnline())
            {
                anyTaskStated = true;
                Thread.Sleep(CheckTimeout);
            }

            if (anyTaskStated && !ProgressHttpListener.ForceQuit)
            {
                // Wait if was online
                Thread.Sleep(FinishTimeout);
            }
        }
    }
}
