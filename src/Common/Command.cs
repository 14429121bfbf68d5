/*
 * Holds the options of one command-line run and derives typed values from their raw string inputs
 * when read. Most Input* strings are parsed by read-only properties (lists, dates, schema pairs,
 * exit code, environments), so bad input surfaces only when that property is read. Directory
 * properties chain from WorkingDirectory through WebDirectory to the database and Indiv
 * subfolders. Execute runs the operation's delegate with this instance, so Operation must be
 * assigned first. Clone copies the options into a new instance.
 */
using GalmeZo.CommandLine.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GalmeZo.CommandLine;

namespace GalmeZo.Common
{
    using Environment = System.Environment;
    public class Command
    {
        /// <summary>
        /// Reads the delegate from Operation on every access, so it throws NullReferenceException
        /// while Operation is unset.
        /// </summary>
        public Action<Command, IOutput> Action
        {
            get
            {
                return Operation.Operation;
            }
        }

        /// <summary>
        /// Supplies the delegate that Execute runs and the LongCommand that IsCreateDB checks;
        /// Clone hands the same instance to the copy.
        /// </summary>
        internal CommandLineOperation Operation { get; set; }
        internal string[] Arguments { get; set; }
        internal string[] ObfuscatedArguments { get; set; }
        public bool JSONOutput { get; set; }
        public bool Log { get; set; }
        public string LogFile { get; set; }
        public bool LogFileOnly { get; set; }
        public bool Verbose { get; set; }
        public bool OutputWithoutTimeStamp { get; set; }
        public bool WhatIf { get; set; }
        public bool ResolveDependencies { get; set; }
        public string InputWorkingDirectory { get; set; }
        public string DataType { get; set; }
        public string DataPackageId { get; set; }
        public bool DisableParallelProcessing { get; set; }
        public bool EnableBatchProcessing { get; set; }
        /// <summary>
        /// Initialized per instance; Clone passes this same holder to the copy rather than a new
        /// one.
        /// </summary>
        internal ProgressHolder Progress { get; set; } = new ProgressHolder();
        public TargetFramework TargetFramework { get; set; }
        public bool CreatePackageMetadata { get; set; }
        public string InputForceExitCode { get; set; }
        public string InputConnectionString { get; set; }
        public string InputDirectoryList { get; set; }
        public string SourceIndivDirectory { get; set; }
        public bool ForceSourceIndivDirectory { get; set; }
        public string BackupIndivDirectory { get; set; }
        /// <summary>
        /// Built fresh from InputDirectoryList on each read via ConvertToList; for example, "a; b"
        /// gives "a" and "b".
        /// </summary>
        public string[] DirectoryList
        {
            get
            {
                return ConvertToList(InputDirectoryList);
            }
        }
        /// <summary>
        /// Recomputed on each read from InputConnectionString by ConnectionStringProvider.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return ConnectionStringProvider.ConvertToStandardConnectionString(InputConnectionString);
            }
        }
        public string ObfuscatedConnectionString
        {
            get
            {
                return ConnectionStringProvider.GetObfuscatedConnectionString(ConnectionString);
            }
        }
        public string ArchiveDatabase { get; set; }
        public string LogDBName { get; set; }
        public string InputMapDBSchemas { get; set; }
        /// <summary>
        /// Parses InputMapDBSchemas as semicolon-separated pairs split on a colon, trimming both
        /// sides, so "dbo:app; x:y" yields (dbo, app) and (x, y). Entries without exactly one
        /// colon, such as "a" or "a:b:c", are dropped, and null or blank input gives an empty list.
        /// </summary>
        public List<Tuple<string, string>> MapDBSchemas
        {
            get
            {
                var result = new List<Tuple<string, string>>();
                if (string.IsNullOrWhiteSpace(this.InputMapDBSchemas))
                    return result;

                var items = this.InputMapDBSchemas.Split(';');
                foreach (string item in items)
                {
                    var schemas = item.Split(':');
                    if (schemas.Length == 2)
                        result.Add(new Tuple<string, string>(schemas[0].Trim(), schemas[1].Trim()));
                }

                return result;
            }
        }
        /// <summary>
        /// Passes the raw InputConnectionString, not the converted ConnectionString, to the
        /// provider.
        /// </summary>
        public int DefaultCommandTimeout
        {
            get
            {
                return ConnectionStringProvider.GetDefaultCommandTimeout(InputConnectionString);
            }
        }
        public string Repository { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool NoAuthentication { get; set; }
        public string PushRepository { get; set; }
        /// <summary>
        /// Backing fields for setters that normalize their input; the constructor seeds
        /// _configuration and _maintenanceMode directly, bypassing those parsers.
        /// </summary>
        private string _configuration;
        private string _maintenanceMode;
        private string _withData;
        /// <summary>
        /// Cache for Environments; once filled, it is not reset when InputEnvironments changes.
        /// </summary>
        private DeployEnvironment[] _environments;
        public string InputEnvironments { get; set; }
        public bool IgnoreMissingTables { get; set; }
        public bool IgnoreIndexes { get; set; }
        public bool IgnoreRelations { get; set; }
        public bool IgnoreSQLObjects { get; set; }
        public bool ForceMigrationScripts { get; set; }
        public bool IgnoreInitialData { get; set; }
        public bool IgnoreBaseData { get; set; }
        public bool IgnoreStandardData { get; set; }
        public bool ApplyDataWithTSQLMerge { get; set; }
        public string CrtUpdUser { get; set; }
        /// <summary>
        /// Falls back to a fixed default account name when CrtUpdUser is null, empty or whitespace.
        /// </summary>
        public string CurrentCrtUpdUser
        {
            get
            {
                return string.IsNullOrWhiteSpace(CrtUpdUser) ? "EXAMPLE\\svcsetup" : CrtUpdUser;
            }
        }
        public string WithData
        {
            get
            {
                return _withData;
            }
            // Assigning WithData also overwrites DataType and, when a second part exists,
            // DataPackageId. "Base;Pkg1" sets them to "Base" and "Pkg1", while "Base" alone leaves
            // DataPackageId as it was. Blank input stores the value but changes neither.
            set
            {
                _withData = value;
                if (!string.IsNullOrWhiteSpace(_withData))
                {
                    string[] parts = WithData.Split(';');

                    // Split always returns at least one element, so DataType is set whenever the
                    // value is not blank.
                    if (parts.Length > 0)
                        DataType = parts[0].Trim();

                    if (parts.Length > 1)
                        DataPackageId = parts[1].Trim();
                }
            }
        }
        public bool WithManifest { get; set; }

        public string InputTransactionType { get; set; }
        /// <summary>
        /// Parses InputTransactionType ignoring case and returns Single for null or unrecognized
        /// text. As with any Enum.TryParse, a numeric string is accepted as that underlying value.
        /// </summary>
        public TransactionType TrasactionType
        {
            get
            {
                TransactionType type;
                if (!Enum.TryParse(InputTransactionType, true, out type))
                    return TransactionType.Single;

                return type;
            }
        }
        public string InputIgnorePackages { get; set; }
        /// <summary>
        /// Returns a new list on each read, split on semicolons, commas and spaces with empty
        /// entries removed, so "A, B;;C" gives A, B and C. Adding to the returned list does not
        /// persist.
        /// </summary>
        public ICollection<string> IgnorePackages
        {
            get
            {
                if (string.IsNullOrWhiteSpace(InputIgnorePackages))
                    return new List<string>();

                return new List<string>(InputIgnorePackages.Split(new [] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
        public bool ForceIndivPackages { get; set; }
        public bool IgnoreIndivPackages { get; set; }
        public string InputIgnoreIndiv { get; set; }
        /// <summary>
        /// Uses the same splitting as IgnorePackages, applied to InputIgnoreIndiv, and likewise
        /// returns a new list each read.
        /// </summary>
        public ICollection<string> IgnoreIndiv
        {
            get
            {
                if (string.IsNullOrWhiteSpace(InputIgnoreIndiv))
                    return new List<string>();

                return new List<string>(InputIgnoreIndiv.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }



        public string Configuration
        {
            get
            {
                return _configuration;
            }
            // Every assignment, including the one in Clone, passes through
            // PackageConfiguration.Parse, so the stored value is whatever Parse returns.
            set
            {
                _configuration = PackageConfiguration.Parse(value);
            }
        }
        public bool IsDevelopement { get; set; }

        /// <summary>
        /// True only when an operation is set and its LongCommand is exactly "createdb", compared
        /// case-sensitively.
        /// </summary>
        public bool IsCreateDB
        {
            get
            {
                return Operation != null && Operation.LongCommand == "createdb";
            }
        }

        public bool IsSelfUpdate { get; set; }
        public string SelfVersion { get; set; }

        public string MaintenanceMode
        {
            get
            {
                return _maintenanceMode;
            }
            // As with Configuration, the value is stored as returned by MaintenanceModes.Parse,
            // including when Clone assigns it.
            set
            {
                _maintenanceMode = MaintenanceModes.Parse(value);
            }
        }
        public bool DisableGoOnlineOnError { get; set; }
        public Dictionary<string, string> MaintenanceMessages { get; set; }
        public string PackageCachePath { get; set; }
        public string Arg1 { get; set; }
        public string Arg2 { get; set; }
        public string Arg3 { get; set; }
        public string Arg4 { get; set; }
        /// <summary>
        /// Null or empty input means the process's current directory. Otherwise trailing invalid
        /// path characters are trimmed and a relative path is resolved against the current
        /// directory, so "out" becomes the full path of out beneath it.
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(InputWorkingDirectory))
                    return Environment.CurrentDirectory;

                string dir = InputWorkingDirectory.TrimEnd(Path.GetInvalidPathChars());
                if (!Path.IsPathRooted(dir))
                    return Path.GetFullPath(dir);

                return dir;
            }
        }
        /// <summary>
        /// Null for blank or non-integer input, so "abc" or "2147483648" yields null rather than
        /// throwing.
        /// </summary>
        public int? ForceExitCode
        {
            get
            {
                if (string.IsNullOrWhiteSpace(InputForceExitCode))
                    return null;

                int exitCode;
                if (!int.TryParse(InputForceExitCode, out exitCode))
                    return null;

                return exitCode;
            }
        }
        /// <summary>
        /// Computed on first read and cached. Blank input yields both Application and Database.
        /// Otherwise each comma- or semicolon-separated entry matching "app" or "db", ignoring
        /// case, is added; other entries are skipped, duplicates are kept, and input with no match
        /// yields an empty array.
        /// </summary>
        public DeployEnvironment[] Environments
        {
            get
            {
                if (this._environments == null)
                {
                    // The default is stored first so that the blank-input return below leaves the
                    // cache filled.
                    this._environments = new[] { DeployEnvironment.Application, DeployEnvironment.Database };
                    if (string.IsNullOrWhiteSpace(InputEnvironments))
                        return this._environments;

                    string[] strEnvironments = InputEnvironments.Split(new [] { ';', ',' });
                    var environments = new List<DeployEnvironment>();
                    foreach (string env in strEnvironments)
                    {
                        switch (env.ToLower())
                        {
                            case "app":
                                environments.Add(DeployEnvironment.Application);
                                break;
                            case "db":
                                environments.Add(DeployEnvironment.Database);
                                break;
                        }
                    }

                    this._environments = environments.ToArray();
                }

                return this._environments;
            }
        }
        public bool RestartAppPool { get; set; }

        /// <summary>
        /// Outside development the working directory is the web root itself; in development it is
        /// the Web subfolder, or WebContent for Blazor targets. DatabaseDirectory, IndivDirectory
        /// and IndivDatabaseDirectory all build on this value.
        /// </summary>
        public string WebDirectory
        {
            get
            {
                string webDir = this.TargetFramework == TargetFramework.Blazor ? "WebContent" : "Web";
                if (!IsDevelopement)
                    return WorkingDirectory;

                return Path.Combine(WorkingDirectory, webDir);
            }
        }
        public bool IgnoreNotAvailablePackages { get; set; }
        public string DatabaseDirectory
        {
            get
            {
                return Path.Combine(WebDirectory, "Database");
            }
        }
        /// <summary>
        /// Non-development runs get an empty array instead of consulting ManifestHelper.
        /// </summary>
        public IList<string> DevelopmentDatabaseDirectories
        {
            get
            {
                if (IsDevelopement)
                    return ManifestHelper.GetDatabaseDirectories(WorkingDirectory);

                return new string[] { };
            }
        }
        public string IndivDirectory
        {
            get
            {
                return Path.Combine(WebDirectory, "Indiv");
            }
        }
        public string IndivDatabaseDirectory
        {
            get
            {
                return Path.Combine(IndivDirectory, "Database");
            }
        }
        public bool CleanInstallation { get; set; }
        public bool CleanupWorkingDirectory { get; set; }
        public string InputFromDateTime { get; set; }
        /// <summary>
        /// Parsed with DateTime.TryParse, which uses the current culture. Unparseable text throws
        /// ArgumentException on read, while null or empty gives null. ToDateTime and CrtUpdDate
        /// follow the same rule.
        /// </summary>
        public DateTime? FromDateTime
        {
            get
            {
                DateTime? fromDate = null;
                // Only null or empty skips parsing; whitespace-only text still reaches TryParse,
                // fails and throws.
                if (!string.IsNullOrEmpty(InputFromDateTime))
                {
                    DateTime tempDate;
                    if (DateTime.TryParse(InputFromDateTime, out tempDate))
                        fromDate = tempDate;
                    else
                        throw new ArgumentException("FromDateTime could not be parsed properly. Please provide a valid datetime which corresponds to ISO 8601.");
                }

                return fromDate;
            }
        }
        public string InputToDateTime { get; set; }
        public DateTime? ToDateTime
        {
            get
            {
                DateTime? toDate = null;
                if (!string.IsNullOrEmpty(InputToDateTime))
                {
                    DateTime tempDate;
                    if (DateTime.TryParse(InputToDateTime, out tempDate))
                        toDate = tempDate;
                    else
                        throw new ArgumentException("ToDateTime could not be parsed properly. Please provide a valid datetime which corresponds to ISO 8601.");
                }

                return toDate;
            }
        }
        public string InputCrtUpdDate { get; set; }
        public DateTime? CrtUpdDate
        {
            get
            {
                DateTime? crtUpdDate = null;
                if (!string.IsNullOrEmpty(InputCrtUpdDate))
                {
                    DateTime tempDate;
                    if (DateTime.TryParse(InputCrtUpdDate, out tempDate))
                        crtUpdDate = tempDate;
                    else
                        throw new ArgumentException("CrtUpdDate could not be parsed properly. Please provide a valid date which corresponds to ISO 8601.");
                }

                return crtUpdDate;
            }
        }
        /// <summary>
        /// For createdb with a CrtUpdDate set, combines that date's calendar day with the current
        /// time of day; in every other case it returns DateTime.Now. Reading it throws on
        /// unparseable InputCrtUpdDate only when IsCreateDB is true, because the &amp;&amp;
        /// short-circuits.
        /// </summary>
        public DateTime CurrentCrtUpdDate
        {
            get
            {
                return (IsCreateDB && CrtUpdDate.HasValue) ? CrtUpdDate.Value.Date.Add(DateTime.Now.TimeOfDay) : DateTime.Now;
            }
        }
        public bool IncludeIndivDirectory { get; set; }
        public bool IncludeIndivConfig { get; set; }
        public string StorageDirectory { get; set; }
        public string RestoreSQLScript { get; set; }
        public bool ReplaceDatabase { get; set; }
        public bool ServerBasedProgress { get; set; }
        public bool CreateDirectory { get; set; }
        public bool CreateMetadataFile { get; set; }
        public string AzureTenantId { get; set; }
        public string AzureClientId { get; set; }
        public string AzureClientSecret { get; set; }
        public string AzureUsername { get; set; }
        public string AzurePassword { get; set; }

        /// <summary>
        /// Sets defaults directly on backing fields. MaintenanceMessages starts non-null, and Clone
        /// copies it with the Dictionary constructor, which throws if it has been set to null.
        /// </summary>
        public Command()
        {
            this._configuration = "Release";
            this._maintenanceMode = "GoOnlineOnSuccess";
            this.MaintenanceMessages = new Dictionary<string, string>();
        }

        /// <summary>
        /// Throws on a null output, then invokes the operation's delegate with this command, so
        /// Operation must be assigned beforehand.
        /// </summary>
        public void Execute(IOutput output)
        {
            if (output == null)
                throw new ArgumentNullException("output");

            this.Action(this, output);
        }

        /// <summary>
        /// Copies options into a new Command. MaintenanceMessages gets its own dictionary, but
        /// Progress, Operation and both argument arrays are the same references as in the source.
        /// The _environments cache is not copied, so the clone recomputes Environments from
        /// InputEnvironments. WithData is assigned before DataType and DataPackageId, so the copied
        /// values of those two replace whatever the WithData setter derived.
        /// </summary>
        public Command Clone()
        {
            return new Command()
            {
                JSONOutput = this.JSONOutput,
                Log = this.Log,
                LogFile = this.LogFile,
                LogFileOnly = this.LogFileOnly,
                Verbose = this.Verbose,
                OutputWithoutTimeStamp = this.OutputWithoutTimeStamp,
                WhatIf = this.WhatIf,
                ResolveDependencies = this.ResolveDependencies,
                InputWorkingDirectory = this.InputWorkingDirectory,
                TargetFramework = this.TargetFramework,
                InputForceExitCode = this.InputForceExitCode,
                SourceIndivDirectory = this.SourceIndivDirectory,
                ForceSourceIndivDirectory = this.ForceSourceIndivDirectory,
                BackupIndivDirectory = this.BackupIndivDirectory,
                ArchiveDatabase = this.ArchiveDatabase,
                LogDBName = this.LogDBName,
                InputMapDBSchemas = this.InputMapDBSchemas,
                InputConnectionString = this.InputConnectionString,
                InputDirectoryList = this.InputDirectoryList,
                InputIgnorePackages = this.InputIgnorePackages,
                ForceIndivPackages = this.ForceIndivPackages,
                IgnoreIndivPackages = this.IgnoreIndivPackages,
                InputIgnoreIndiv = this.InputIgnoreIndiv,
                InputEnvironments = this.InputEnvironments,
                InputTransactionType = this.InputTransactionType,
                PackageCachePath = this.PackageCachePath,
                Repository = this.Repository,
                Username = this.Username,
                Password = this.Password,
                NoAuthentication = this.NoAuthentication,
                PushRepository = this.PushRepository,
                IgnoreMissingTables = this.IgnoreMissingTables,
                IgnoreIndexes = this.IgnoreIndexes,
                IgnoreRelations = this.IgnoreRelations,
                IgnoreSQLObjects = this.IgnoreSQLObjects,
                ForceMigrationScripts = this.ForceMigrationScripts,
                IgnoreInitialData = this.IgnoreInitialData,
                IgnoreBaseData = this.IgnoreBaseData,
                IgnoreStandardData = this.IgnoreStandardData,
                ApplyDataWithTSQLMerge = this.ApplyDataWithTSQLMerge,
                WithData = this.WithData,
                DataType = this.DataType,
                DataPackageId = this.DataPackageId,
                WithManifest = this.WithManifest,
                DisableParallelProcessing = this.DisableParallelProcessing,
                EnableBatchProcessing = this.EnableBatchProcessing,
                Configuration = this.Configuration,
                IsDevelopement = this.IsDevelopement,
                IsSelfUpdate = this.IsSelfUpdate,
                SelfVersion = this.SelfVersion,
                RestartAppPool = this.RestartAppPool,
                MaintenanceMode = this.MaintenanceMode,
                DisableGoOnlineOnError = this.DisableGoOnlineOnError,
                MaintenanceMessages = new Dictionary<string, string>(this.MaintenanceMessages),
                InputFromDateTime = this.InputFromDateTime,
                CleanInstallation = this.CleanInstallation,
                CleanupWorkingDirectory = this.CleanupWorkingDirectory,
                InputToDateTime = this.InputToDateTime,
                InputCrtUpdDate = this.InputCrtUpdDate,
                IncludeIndivDirectory = this.IncludeIndivDirectory,
                IncludeIndivConfig = this.IncludeIndivConfig,
                StorageDirectory = this.StorageDirectory,
                ServerBasedProgress = this.ServerBasedProgress,
                CreateDirectory = this.CreateDirectory,
                CreateMetadataFile = this.CreateMetadataFile,
                RestoreSQLScript = this.RestoreSQLScript,
                ReplaceDatabase = this.ReplaceDatabase,
                AzureTenantId = this.AzureTenantId,
                AzureClientId = this.AzureClientId,
                AzureClientSecret = this.AzureClientSecret,
                AzureUsername = this.AzureUsername,
                AzurePassword = this.AzurePassword,
                CreatePackageMetadata = this.CreatePackageMetadata,
                Arg1 = this.Arg1,
                Arg2 = this.Arg2,
                Arg3 = this.Arg3,
                Arg4 = this.Arg4,
                Progress = this.Progress,
                Operation = this.Operation,
                Arguments = this.Arguments,
                ObfuscatedArguments = this.ObfuscatedArguments,
                IgnoreNotAvailablePackages = this.IgnoreNotAvailablePackages,
                CrtUpdUser = this.CrtUpdUser
            };
        }

        /// <summary>
        /// Splits on commas and semicolons and trims each piece but keeps empty pieces, so "a,,b"
        /// gives "a", "" and "b", and whitespace-only input gives one empty string. Null or empty
        /// input gives an empty array.
        /// </summary>
        public static string[] ConvertToList(string strInput)
        {
            if (!string.IsNullOrEmpty(strInput))
                return strInput.Split(new []{ ',', ';' }).Select(i => i.Trim()).ToArray();

            return new string[] { };
        }
    }
}
