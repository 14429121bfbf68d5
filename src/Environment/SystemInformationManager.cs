/*
 * Gathers name and value pairs about the local host, about one SQL Server, or about every server
 * of an environment, and hands them to the output. GetServerInformations reads local facts
 * (environment, runtime, DNS, working drive) unless the command carries an input connection
 * string, in which case it reads one row of server and database properties.
 * GetEnvironmentInformations starts one task per server; each builds a PowerShell script that runs
 * the executable with -gsi and -j, on the server itself or, for a database server, on the master
 * web server with -cs. The first output line that parses as a JSON name/value array becomes that
 * server's result, and any failure becomes that server's message instead of stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using GalmeZo.Common;
using GalmeZo.Environment.Common;
using GalmeZo.Output.JSON;
using Microsoft.Data.SqlClient;
using Command = GalmeZo.Common.Command;

namespace GalmeZo.Environment
{
    /// <summary>
    /// Collects name and value informations about this machine, about a SQL server, or about
    /// every server of an environment.
    /// </summary>
    public class SystemInformationManager
    {
        #region Constants

        /// <summary>
        /// Server properties read when a connection string is given. The column names are the
        /// names of the informations.
        /// </summary>
        private const string SQL_SERVER_INFORMATIONS =
            "SELECT SERVERPROPERTY('MachineName') AS [Machine name], SERVERPROPERTY('ServerName') AS [Server name], " +
            "SERVERPROPERTY('InstanceName') AS [Instance name], SERVERPROPERTY('Edition') AS [Edition], " +
            "SERVERPROPERTY('EngineEdition') AS [Engine edition], SERVERPROPERTY('ProductVersion') AS [Product version], " +
            "SERVERPROPERTY('ProductLevel') AS [Product level], SERVERPROPERTY('ProductUpdateLevel') AS [Product update level], " +
            "SERVERPROPERTY('Collation') AS [Collation], SERVERPROPERTY('IsClustered') AS [Clustered], " +
            "SERVERPROPERTY('IsHadrEnabled') AS [Always On availability groups], " +
            "SERVERPROPERTY('InstanceDefaultDataPath') AS [Default data path], SERVERPROPERTY('InstanceDefaultLogPath') AS [Default log path], " +
            "DB_NAME() AS [Database], DATABASEPROPERTYEX(DB_NAME(), 'Collation') AS [Database collation], " +
            "DATABASEPROPERTYEX(DB_NAME(), 'Recovery') AS [Database recovery model], @@VERSION AS [Version]";

        #endregion

        #region Properties

        /// <summary>
        /// Gets the given command of this system information manager.
        /// </summary>
        private Command Command { get; }

        /// <summary>
        /// Gets the given output of this system information manager.
        /// </summary>
        private IOutput Output { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new system information manager with the given command and output.
        /// </summary>
        public SystemInformationManager(Command command, IOutput output)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (output == null) throw new ArgumentNullException(nameof(output));

            this.Command = command;
            this.Output = output;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Prints the informations about this machine, or about the SQL server when a connection
        /// string is given.
        /// </summary>
        public void GetServerInformations()
        {
            // Only InputConnectionString decides the branch: null, empty or whitespace gives the
            // local machine, anything else the server query.
            var informations = string.IsNullOrWhiteSpace(this.Command.InputConnectionString)
                ? this.GetLocalInformations()
                : this.GetSQLServerInformations();

            this.Output.Print(informations);
        }

        /// <summary>
        /// Asks every server of the environment for its informations. Web servers are asked in
        /// their own powershell session, database servers through the master web server. A server
        /// that cannot be asked gets the reason as its message.
        /// </summary>
        /// <param name="strInput">Defines the environment, a file or the JSON content.</param>
        public void GetEnvironmentInformations(string strInput)
        {
            // The environment is read and validated before any server is asked, so an invalid
            // environment throws here and nothing is printed.
            var environment = EnvironmentHelper.GetEnvironment(strInput, this.Command);
            EnvironmentHelper.Validate(environment);

            // FirstOrDefault gives null when the environment has no master server of a
            // non-database type.
            var masterWebServer = environment.Servers.FirstOrDefault(s => s.Master && s.ServerType != ServerType.Database);

            // The tasks are created unstarted and then all started, so every server is asked in
            // parallel while WaitAll blocks until each has finished.
            var tasks = environment.Servers
                .Select(s => new Task<JSONServerInformation>(() => this.GetInformations(s, masterWebServer)))
                .ToList();
            tasks.ForEach(t => t.Start());
            Task.WaitAll(tasks.Cast<Task>().ToArray());

            // Result no longer blocks after WaitAll, and the list keeps the order of
            // environment.Servers.
            this.Output.Print(tasks.Select(t => t.Result).ToList());
        }

        #endregion

        #region Private Methods

        private List<JSONNameValue> GetLocalInformations()
        {
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            string strHostName = Dns.GetHostName();

            // Memory and drive sizes are bytes divided by 1024 * 1024 with integer division, e.g.
            // 17179869184 bytes gives 16384 MB; Up time formats TickCount64 milliseconds as
            // d.hh:mm:ss, e.g. 90061000 ms gives 1.01:01:01.
            var informations = new List<JSONNameValue>
            {
                NameValue("Machine name", System.Environment.MachineName),
                NameValue("Host name", strHostName),
                NameValue("IP addresses", GetAddresses(strHostName)),
                NameValue("Domain", System.Environment.UserDomainName),
                NameValue("User", System.Environment.UserName),
                NameValue("Operating system", RuntimeInformation.OSDescription),
                NameValue("Operating system version", System.Environment.OSVersion.VersionString),
                NameValue("Operating system architecture", RuntimeInformation.OSArchitecture.ToString()),
                NameValue("Process architecture", RuntimeInformation.ProcessArchitecture.ToString()),
                NameValue("Processors", System.Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture)),
                NameValue("Memory", $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)} MB"),
                NameValue("Runtime", RuntimeInformation.FrameworkDescription),
                NameValue("Tool", $"{assemblyName.Name} {assemblyName.Version}"),
                NameValue("Tool directory", AppContext.BaseDirectory),
                NameValue("Working directory", this.Command.WorkingDirectory),
                NameValue("Culture", CultureInfo.CurrentCulture.Name),
                NameValue("Time zone", TimeZoneInfo.Local.Id),
                NameValue("Local time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                NameValue("Up time", TimeSpan.FromMilliseconds(System.Environment.TickCount64).ToString(@"d\.hh\:mm\:ss", CultureInfo.InvariantCulture))
            };

            // The drive of the working directory shows whether there is room for deployments.
            try
            {
                // A relative working directory is resolved against the process's current
                // directory; any exception here, such as a path without a root, is reported as the
                // Drive value instead of failing the whole list.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(this.Command.WorkingDirectory)));
                informations.Add(NameValue("Drive", drive.Name));
                // AvailableFreeSpace is the space available to the current user, which can be less
                // than the drive's total free space.
                informations.Add(NameValue("Drive free space", $"{drive.AvailableFreeSpace / (1024 * 1024)} MB of {drive.TotalSize / (1024 * 1024)} MB"));
            }
            catch (Exception ex)
            {
                informations.Add(NameValue("Drive", $"Not available ({ex.Message})"));
            }

            return informations;
        }

        private List<JSONNameValue> GetSQLServerInformations()
        {
            var informations = new List<JSONNameValue>();
            // The using blocks dispose the reader, command and connection even when opening or the
            // query throws; such exceptions go to the caller.
            using (var connection = new SqlConnection(this.Command.ConnectionString))
            {
                connection.Open();

                using (var dbCommand = connection.CreateCommand())
                {
                    dbCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
                    dbCommand.CommandText = SQL_SERVER_INFORMATIONS;
                    using (var reader = dbCommand.ExecuteReader())
                    {
                        // The query has no FROM clause, so it yields exactly one row; no row at
                        // all is treated as a failure.
                        if (!reader.Read()) throw new Exception("Failed to read the server properties.");

                        // Each column becomes one pair named by its alias, in the order of the
                        // query; invariant culture keeps numbers and dates independent of the
                        // local culture.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var value = reader.GetValue(i);
                            // A property the server does not report comes back as DBNull and is
                            // printed as "-".
                            informations.Add(NameValue(reader.GetName(i), value == DBNull.Value ? "-" : Convert.ToString(value, CultureInfo.InvariantCulture)));
                        }
                    }
                }
            }

            return informations;
        }

        /// <summary>
        /// Never throws: a failure goes into the message of the returned information.
        /// </summary>
        private JSONServerInformation GetInformations(JSONServer server, JSONServer masterWebServer)
        {
            // Name, host name and type are set before the try, so even a failed result still
            // identifies its server.
            var information = new JSONServerInformation { Name = server.Name, Hostname = server.Hostname, Type = server.Type };

            try
            {
                string strScript;
                JSONServer executingServer;
                if (server.ServerType == ServerType.Database)
                {
                    // Database servers are not reached directly; the master web server asks them.
                    executingServer = masterWebServer;
                    // Without a host name of its own, a database server is shown by the server
                    // part of its connection string.
                    if (string.IsNullOrWhiteSpace(information.Hostname))
                    {
                        information.Hostname = new ConnectionStringProvider(server.ConnectionString).Server;
                    }
                    var strExePath = EnvironmentManager.GetGalmeZoExePath(executingServer);
                    // The master web server runs the executable against the connection string; a
                    // nonzero exit code raises a PowerShell error naming the database server and
                    // the master server.
                    strScript = "& " + EnvironmentManager.QuoteArgument(strExePath) + " -gsi -cs " + EnvironmentManager.QuoteArgument(server.ConnectionString) + " -j; if($LASTEXITCODE -ne 0) { Write-Error \"Getting informations about database server '" + EnvironmentManager.EscapeInDoubleQuotes(server.Name) + "' (" + EnvironmentManager.EscapeInDoubleQuotes(ConnectionStringProvider.GetObfuscatedConnectionString(server.ConnectionString)) + ") on master server '" + EnvironmentManager.EscapeInDoubleQuotes(masterWebServer.Name) + "' failed.\"}";
                }
                else if (server.ServerType == ServerType.Application || server.ServerType == ServerType.PartnerWeb || server.ServerType == ServerType.SharedApplication)
                {
                    executingServer = server;
                    var strExePath = EnvironmentManager.GetGalmeZoExePath(server);
                    // Without -cs the executable on that server describes its own machine; a
                    // nonzero exit code raises an error naming server and host.
                    strScript = "& " + EnvironmentManager.QuoteArgument(strExePath) + " -gsi -j; if($LASTEXITCODE -ne 0) { Write-Error \"Getting informations about server '" + EnvironmentManager.EscapeInDoubleQuotes(server.Name) + "' on host '" + EnvironmentManager.EscapeInDoubleQuotes(server.Hostname) + "' failed.\"}";
                }
                else
                {
                    // Servers of any other type are not contacted; the message alone is returned.
                    information.Message = $"No informations available for servers of type '{server.Type}'.";
                    return information;
                }

                ICollection<string> results;
                // The runspace is opened for the server that runs the script and disposed
                // afterwards; the command from EnsureRemoteAccessToExecutable is prepended to the
                // script.
                using (Runspace runspace = PowerShellExecutor.GetRunspace(executingServer))
                {
                    runspace.Open();
                    var executor = new PowerShellExecutor();
                    var strCommand = EnvironmentManager.EnsureRemoteAccessToExecutable(executingServer, EnvironmentManager.GetGalmeZoExePath(executingServer), executor);
                    results = executor.ExecuteScriptSync(runspace, strCommand + strScript);
                }

                // The first line that reads as a list of informations is taken; other lines are
                // ignored.
                information.Informations = results?.Where(r => !string.IsNullOrWhiteSpace(r))
                    .Select(ParseInformations)
                    .FirstOrDefault(i => i != null);
                // Null when there was no output, or when no nonblank line parsed as a name/value
                // array.
                if (information.Informations == null)
                {
                    information.Message = "No informations received.";
                }
            }
            catch (Exception ex)
            {
                // All exception messages are aggregated into this server's message, so the other
                // tasks and the final print go on.
                information.Message = EnvironmentManager.AggregateExceptionMessages(ex);
            }

            return information;
        }

        /// <summary>
        /// Reads the JSON output of the executable. Its backslashes arrive doubled, so they are
        /// halved before reading. Returns null for anything else.
        /// </summary>
        private static JSONNameValue[] ParseInformations(string strContent)
        {
            try
            {
                var strSerialized = strContent.Replace(@"\\", @"\");
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(strSerialized)))
                {
                    // ReadObject throws on any line that is not a JSON array of name/value
                    // objects, and the catch turns that into null so the caller moves on to the
                    // next line.
                    return (JSONNameValue[])new DataContractJsonSerializer(typeof(JSONNameValue[])).ReadObject(stream);
                }
            }
            catch
            {
                return null;
            }
        }

        private static string GetAddresses(string strHostName)
        {
            try
            {
                // Every address resolved for the host name is joined with ", "; a DNS failure
                // yields a "Not available" text instead of throwing.
                return string.Join(", ", Dns.GetHostAddresses(strHostName).Select(a => a.ToString()));
            }
            catch (Exception ex)
            {
                return $"Not available ({ex.Message})";
            }
        }

        private static JSONNameValue NameValue(string strName, string strValue)
        {
            // Null, empty or whitespace values become "-", so every printed pair has a visible
            // value.
            return new JSONNameValue { Name = strName, Value = string.IsNullOrWhiteSpace(strValue) ? "-" : strValue };
        }

        #endregion
    }
}
