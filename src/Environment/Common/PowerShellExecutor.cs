/*
 * Runs PowerShell scripts in local or WinRM remote runspaces, and builds script text for mapping a
 * remote directory. GetRunspace gives a local runspace when the host name is blank or matches one
 * of the cached LocalIdentifications, and a WSMan connection otherwise. The caller passes that
 * runspace to ExecuteScript, which streams pipeline output to the optional logger while the script
 * runs, or to ExecuteScriptSync, which returns the output as strings. Both put the legacy
 * argument-passing setting before the script and turn any error records into an exception after
 * the run. GetAccessToRemoteDirectoryScript gives a fragment ending in a semicolon, so other
 * commands can follow it in one script.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using GalmeZo.Common;
using GalmeZo.Output.JSON;

#endregion

namespace GalmeZo.Environment.Common
{
    public class PowerShellExecutor
    {
        #region Constants

        private const bool USE_SSL = false;
        private const int PORT = 5985;
        private const string APP_NAME = "wsman";
        private const string SHELL_URI = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";
        /// <summary>
        /// The scripts quote the arguments of native commands the Windows PowerShell way, so every
        /// script passes them on as Windows PowerShell does.
        /// </summary>
        private const string LEGACY_ARGUMENT_PASSING = "$PSNativeCommandArgumentPassing = 'Legacy'; ";

        #endregion

        #region Static Fields

        /// <summary>
        /// Cache behind LocalIdentifications; null means not built yet, so assigning null forces a
        /// rebuild on the next read.
        /// </summary>
        private static IList<string> s_identifications;

        #endregion

        #region Static Properties

        /// <summary>
        /// Names and addresses this machine answers to, used by IsLocalhost so GetRunspace avoids a
        /// WinRM connection to itself. It is built on the first read through several DNS lookups,
        /// then shared by all instances.
        /// </summary>
        public static IList<string> LocalIdentifications
        {
            get
            {
                if (s_identifications != null)
                {
                    return s_identifications;
                }
                List<string> lstIdentifications = new List<string>();
                string strLocalhost = "localhost";
                lstIdentifications.Add(strLocalhost);
                // A candidate is added only if no entry equals it ignoring case, so a machine name
                // of BUILD01 and a DNS host name of build01 give one entry.
                if (lstIdentifications
                        .FirstOrDefault(i => string.Equals(i, System.Environment.MachineName,
                            StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    lstIdentifications.Add(System.Environment.MachineName);
                }
                if (lstIdentifications
                        .FirstOrDefault(i => string.Equals(i, System.Net.Dns.GetHostName(),
                            StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    lstIdentifications.Add(System.Net.Dns.GetHostName());
                }
                if (lstIdentifications
                        .FirstOrDefault(i => string.Equals(i, System.Net.Dns.GetHostEntry(strLocalhost).HostName,
                            StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    lstIdentifications.Add(System.Net.Dns.GetHostEntry(strLocalhost).HostName);
                }
                if (lstIdentifications
                        .FirstOrDefault(i => string.Equals(i, System.Environment.GetEnvironmentVariable("COMPUTERNAME"),
                            StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    lstIdentifications.Add(System.Environment.GetEnvironmentVariable("COMPUTERNAME"));
                }
                foreach (string ip in System.Net.Dns.GetHostEntry(strLocalhost).AddressList
                             .Select(i => i.ToString()).ToArray())
                {
                    if (lstIdentifications
                            .FirstOrDefault(i => string.Equals(i, ip, StringComparison.InvariantCultureIgnoreCase)) ==
                        null)
                    {
                        lstIdentifications.Add(ip);
                    }
                }
                foreach (string ip in System.Net.Dns
                             .GetHostEntry(System.Net.Dns.GetHostEntry(strLocalhost).HostName).AddressList
                             .Select(i => i.ToString()).ToArray())
                {
                    if (lstIdentifications
                            .FirstOrDefault(i => string.Equals(i, ip, StringComparison.InvariantCultureIgnoreCase)) ==
                        null)
                    {
                        lstIdentifications.Add(ip);
                    }
                }
                s_identifications = lstIdentifications;
                return s_identifications;
            }
            set => s_identifications = value;
        }

        #endregion

        #region Instance Properties

        /// <summary>
        /// Receives pipeline output from ExecuteScript; it is null after the parameterless
        /// constructor, and output is then dropped.
        /// </summary>
        private IOutput Logger { get; }

        #endregion

        #region Constructors

        public PowerShellExecutor()
        {
        }

        public PowerShellExecutor(IOutput logger) => Logger = logger;

        #endregion

        #region Instance Methods

        /// <summary>
        /// Runs the script and waits for it; passing the buffer to BeginInvoke lets OnOutput log
        /// each object as it arrives rather than after the run. Throws if the error stream holds
        /// any record: the message joins each error's exception message with ", ", and any output
        /// gathered goes into an inner exception, one object per line.
        /// </summary>
        public void ExecuteScript(Runspace runspace, string strScript)
        {
            using (PowerShell shell = PowerShell.Create())
            {
                shell.Runspace = runspace;
                shell.AddScript(LEGACY_ARGUMENT_PASSING + strScript);
                PSDataCollection<PSObject> buffer = new PSDataCollection<PSObject>();
                buffer.DataAdded += OnOutput;
                shell.Streams.Error.DataAdded += OnOutput;
                IAsyncResult asyncResult = shell.BeginInvoke<PSObject, PSObject>(null, buffer);
                // EndInvoke blocks until the script finishes, so the error check below sees every
                // record.
                shell.EndInvoke(asyncResult);
                if (shell.Streams.Error != null && shell.Streams.Error.Count > 0)
                {
                    // ReadAll also empties the error stream.
                    string strError = string.Join(", ", shell.Streams.Error.ReadAll()
                        .Select(e => e.Exception.Message));

                    throw buffer.Any()
                        ? new Exception(strError, new Exception(string.Join("\r\n", buffer)))
                        : new Exception(strError);
                }
            }
        }

        /// <summary>
        /// Keeps the same error rule as ExecuteScript, but output is only gathered at the end, and
        /// the inner exception lists it as [a, b]. Returns each object's ToString, or an empty list
        /// when the script writes nothing.
        /// </summary>
        public ICollection<string> ExecuteScriptSync(Runspace runspace, string strScript)
        {
            using (PowerShell shell = PowerShell.Create())
            {
                shell.Runspace = runspace;
                shell.AddScript(LEGACY_ARGUMENT_PASSING + strScript);
                System.Collections.ObjectModel.Collection<PSObject> aryResults = shell.Invoke();
                if (shell.Streams.Error != null && shell.Streams.Error.Count > 0)
                {
                    string strError = string.Join(", ", shell.Streams.Error.ReadAll()
                        .Select(e => e.Exception.Message));

                    throw aryResults.Any()
                        ? new Exception(strError, new Exception("[" + string.Join(", ", aryResults) + "]"))
                        : new Exception(strError);
                }
                return aryResults.Select(p => p.ToString()).ToList();
            }
        }

        /// <summary>
        /// Returns a New-PSDrive command that maps the directory with the given credentials under a
        /// fresh name such as RD_&lt;guid&gt;, so repeated calls never clash. A blank directory or
        /// user gives an empty string, which leaves unchanged any script it is put in front of.
        /// Each value sits in single quotes with embedded quotes doubled, so O'Brien becomes
        /// 'O''Brien', and a null password becomes ''.
        /// </summary>
        public string GetAccessToRemoteDirectoryScript(string strRemoteDirectory, string strUsername, string strPassword)
        {
            return string.IsNullOrWhiteSpace(strRemoteDirectory) || string.IsNullOrWhiteSpace(strUsername)
                ? string.Empty
                : $"New-PSDrive -Name \"RD_{Guid.NewGuid()}\" -Root '{strRemoteDirectory.Replace("'", "''")}' -PSProvider \"FileSystem\" -Credential (New-Object -typename System.Management.Automation.PSCredential -argumentlist '{strUsername.Replace("'", "''")}', (ConvertTo-SecureString -AsPlainText '{strPassword?.Replace("'", "''")}' -Force)); ";
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// A null server gives null. Credentials are attached only when a user name is set. The
        /// runspace is returned unopened and is not disposed here.
        /// </summary>
        public static Runspace GetRunspace(JSONServer server)
        {
            if (server == null)
            {
                return null;
            }
            WSManConnectionInfo connInfo = null;
            if (!string.IsNullOrWhiteSpace(server.Hostname) && !IsLocalhost(server.Hostname))
            {
                PSCredential credential = null;
                if (!string.IsNullOrWhiteSpace(server.Username))
                {
                    SecureString ssPassword = ConvertToSecureString(server.Password);
                    credential = new PSCredential(server.Username, ssPassword);
                }
                connInfo = new WSManConnectionInfo(USE_SSL, server.Hostname, PORT, APP_NAME, SHELL_URI, credential);
            }
            return connInfo != null ? RunspaceFactory.CreateRunspace(connInfo) : RunspaceFactory.CreateRunspace();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Copies the password character by character into a SecureString; null is treated as
        /// empty.
        /// </summary>
        private static SecureString ConvertToSecureString(string strPlainTextPassword)
        {
            if (strPlainTextPassword == null)
            {
                strPlainTextPassword = string.Empty;
            }
            SecureString ssResult = new SecureString();
            foreach (char c in strPlainTextPassword)
            {
                ssResult.AppendChar(c);
            }
            return ssResult;
        }

        private static bool IsLocalhost(string strHostName)
        {
            // A blank name counts as local, which is the case where GetRunspace builds a local
            // runspace.
            if (string.IsNullOrWhiteSpace(strHostName))
            {
                return true;
            }
            if (LocalIdentifications == null)
            {
                return false;
            }
            // The comparison ignores case, so LOCALHOST matches localhost.
            return LocalIdentifications.Any(l =>
                string.Equals(l, strHostName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Logs the object at the added index; the bounds check skips an index no longer in the
        /// collection.
        /// </summary>
        private void OnOutput(object sender, DataAddedEventArgs e)
        {
            if (Logger == null)
            {
                return;
            }
            PSDataCollection<PSObject> collection = sender as PSDataCollection<PSObject>;
            if (collection != null && e.Index < collection.Count)
            {
                Logger.Import(collection[e.Index].ToString());
            }
        }

        #endregion
    }
}
