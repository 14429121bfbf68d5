/*
 * Writes each message that passes through it as a line in a text log file, and can first forward
 * the same call to an inner IOutput that it wraps. Each Print overload hands its data to the inner
 * output first. It then turns the data into one text summary and passes it to WriteLog, which
 * filters by Level and builds the line from the timestamp, level, progress and LogPrefix. All file
 * access goes through Write, which reopens the file in append mode for every entry under one
 * static lock shared by all instances. Import appends log text that is already formatted and can
 * put LogPrefix in front of each entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalmeZo.Common;
using GalmeZo.DataFile;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;
using GalmeZo.FormatTypes.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.License;
using GalmeZo.Output.JSON;
using GalmeZo.Output.Logging;
using GalmeZo.Packaging.Package;
using GalmeZo.SQLObjects.Model;
using NuGet.Packaging;

namespace GalmeZo.Output
{
    public class FileOutput : IOutput
    {
        #region Fields

        /// <summary>
        /// Because this lock is static, every FileOutput in the process writes to disk one at a
        /// time, even when the instances point at different files. Import and the progress-function
        /// WriteLog hold it while Write takes it again; this works because Monitor locks are
        /// reentrant.
        /// </summary>
        private static readonly object s_lockObject = new object();

        #endregion

        #region Properties

        /// <summary>
        /// Always an absolute path, fixed in the constructor; Write creates the parent directory
        /// when it is missing.
        /// </summary>
        public string LogFile { get; }
        /// <summary>
        /// Null when the instance only writes to the file. When set, it gets every call before the
        /// file does, and it also receives the error text when a file write fails.
        /// </summary>
        public IOutput Output { get; }
        /// <summary>
        /// Goes between the level/progress part and the message in GetLogText, and in front of each
        /// entry's message in Import. Clone does not copy it.
        /// </summary>
        public string LogPrefix { get; set; }
        /// <summary>
        /// Filters only the file: WriteLog drops levels below it, and the inner output applies its
        /// own level. The default is Trace, so nothing is dropped unless it is raised. Import
        /// ignores it.
        /// </summary>
        public OutputLevel Level { get; set; }
        /// <summary>
        /// Supplies the log file setting and the OutputWithoutTimeStamp switch, and Clone passes it
        /// on to the copy.
        /// </summary>
        Command Command { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// A null command throws ArgumentNullException before any state is set.
        /// </summary>
        public FileOutput(Command command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
                
            Command = command;
            // An empty or blank log file setting falls back to "GalmeZo.log" in the current
            // directory. The path is made absolute once here, so later changes of the working
            // directory do not move the log.
            LogFile = string.IsNullOrWhiteSpace(Command.LogFile) ? Path.GetFullPath("GalmeZo.log") : Path.GetFullPath(Command.LogFile);
            Level = OutputLevel.Trace;
        }

        /// <summary>
        /// The chained constructor runs first, so a null command is rejected before the output
        /// argument is checked.
        /// </summary>
        public FileOutput(IOutput output, Command command)
            : this(command)
        {
            if (output == null)
                throw new ArgumentNullException("output");
            Output = output;
        }

        #endregion

        #region Methods for INotificationService

        public void Print(OutputLevel level, string strMessage)
        {
            // The inner output is called before the file, so it still shows the message when the
            // file write fails later.
            Output?.Print(level, strMessage);

            WriteLog(strMessage, level);
        }

        public void Print(OutputLevel level, Progress progress, string strMessage)
        {
            Output?.Print(level, progress, strMessage);

            WriteLog(strMessage, level, progress);
        }

        public void Print(OutputLevel level, Func<Progress> progressFunc, string strMessage)
        {
            // The function advances the progress, so it runs once: the file reuses what the inner
            // output got, and runs it itself only when the inner output did not.
            Progress progress = null;
            Output?.Print(level, () => progress = progressFunc.Invoke(), strMessage);

            // WriteLog calls this lambda only after its empty and level checks pass, so a message
            // the file filters out never runs progressFunc on the file's side.
            WriteLog(strMessage, level, () => progress ?? progressFunc.Invoke());
        }

        /// <summary>
        /// A null array is dropped completely. Any other array reaches the file as one line built
        /// by LogHelper.GetMessage, logged at Info.
        /// </summary>
        public void Print(params string[] data)
        {
            if (data == null)
                return;

            Output?.Print(data);

            WriteLog(LogHelper.GetMessage(data));
        }

        public void Print(string strMessage)
        {
            Output?.Print(strMessage);

            WriteLog(strMessage);
        }

        public void Print(params Tuple<string, string>[] data)
        {
            if (data == null)
                return;

            Output?.Print(data);

            WriteLog(LogHelper.GetMessage(data));
        }

        /// <summary>
        /// Like the other typed overloads, the summary goes through WriteLog(string). So it is
        /// logged at Info and leaves no trace in the file when Level is above Info.
        /// </summary>
        public void Print(IEnumerable<IPackage> packages)
        {
            if (packages == null)
                return;

            Output?.Print(packages);

            WriteLog(packages.GetMessage());
        }

        public void Print(ICollection<PackageDependencyInfo> dependencies)
        {
            if (dependencies == null)
                return;

            Output?.Print(dependencies);

            WriteLog(dependencies.GetMessage());
        }

        public void Print(JSONDBDependencies dependencies)
        {
            Output?.Print(dependencies);

            WriteLog(dependencies.GetMessage());
        }

        public void Print(Manifest manifest)
        {
            if (manifest == null)
                return;

            Output?.Print(manifest);

            WriteLog(ManifestHelper.GetManifestSummary(manifest));
        }

        public void Print(ILicence license)
        {
            if (license == null)
                return;

            Output?.Print(license);

            WriteLog(LicenceManager.GetLicenceSummary(license));
        }

        public void Print(ICollection<IndivPackage> indivPackages)
        {
            if (indivPackages == null)
                return;

            Output?.Print(indivPackages);

            WriteLog(indivPackages.GetMessage());
        }

        public void Print(SQLObject sqlObject)
        {
            if (sqlObject == null)
                return;

            Output?.Print(sqlObject);

            WriteLog(sqlObject.GetMessage());
        }

        public void Print(ICollection<Template> templates)
        {
            if (templates == null)
                return;

            Output?.Print(templates);

            WriteLog(templates.GetMessage());
        }

        public void Print(Template template)
        {
            if (template == null)
                return;

            Output?.Print(template);

            WriteLog(TemplateManager.GetTemplateSummary(template));
        }

        /// <summary>
        /// The inner output gets the container itself, while the file gets the compare summary text
        /// from DataFileManager.
        /// </summary>
        public void Print(Container container)
        {
            if (container == null)
                return;

            Output?.Print(container);

            WriteLog(DataFileManager.GetContainerCompareSummary(container));
        }

        public void Print(ICollection<FormatConverter> formatConverters)
        {
            Output?.Print(formatConverters);

            WriteLog(formatConverters.GetMessage());
        }

        public void Print(ICollection<FormatType> formatTypes)
        {
            Output?.Print(formatTypes);

            WriteLog(formatTypes.GetMessage());
        }

        public void Print(ICollection<JSONDatabaseDifference> differences)
        {
            Output?.Print(differences);

            WriteLog(differences.GetMessage());
        }

        public void Print(ICollection<JSONIndivStandardDifference> differences)
        {
            Output?.Print(differences);

            WriteLog(differences.GetMessage());
        }

        public void Print(ICollection<JSONServerState> states)
        {
            Output?.Print(states);

            WriteLog(states.GetMessage());
        }

        public void Print(ICollection<JSONServerInformation> informations)
        {
            if (informations == null)
                return;
                
            Output?.Print(informations);

            WriteLog(informations.GetMessage());
        }

        public void Print(ICollection<JSONNameValue> info)
        {
            Output?.Print(info);

            WriteLog(info.GetMessage());
        }


        #endregion

        #region Methods for IOutput

        /// <summary>
        /// The inner output is cloned recursively, so the copy writes to its own inner chain. Level
        /// is copied, but LogPrefix is not. The constructor recomputes LogFile from the same
        /// Command.
        /// </summary>
        public IOutput Clone()
        {
            IOutput output = Output == null ? new FileOutput(Command) : new FileOutput(Output.Clone(), Command);
            output.Level = Level;
            return output;
        }

        /// <summary>
        /// Logged at Trace with the action progress, so with the default Level the file always
        /// records it. The name and version come from the executing assembly, and the arguments are
        /// joined with single spaces.
        /// </summary>
        public void PrintBeforeExecution(Command command)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            Print(OutputLevel.Trace, command.Progress[ProgressType.Action],
                string.Format("Executing operation '{0}' ({1}.exe Version: {2}. Arguments: {3}...",
                command.Operation.LongCommand, assembly.GetName().Name, assembly.GetName().Version, string.Join(" ", command.ObfuscatedArguments)));
        }

        public void PrintAfterSuccessfullExcution(Command command)
        {
            Print(OutputLevel.Trace, command.Progress[ProgressType.Action],
                "Operation '" + command.Operation.LongCommand + "' succeeded.");
        }

        /// <summary>
        /// Uses Error level, so the file and the inner output keep this line unless their Level is
        /// set above Error.
        /// </summary>
        public void PrintAfterFailedExecution(Command command, string strErrorMessage)
        {
            Print(OutputLevel.Error, command.Progress[ProgressType.Action],
                "Operation '" + command.Operation.LongCommand + "' failed: " + strErrorMessage);
        }

        /// <summary>
        /// Blank or whitespace-only text is ignored. Other text bypasses GetLogText and the Level
        /// filter, so imported entries keep their own timestamp and level text.
        /// </summary>
        public void Import(string strLogEntry)
        {
            if (string.IsNullOrWhiteSpace(strLogEntry))
                return;

            lock (s_lockObject)
            {
                // setze Prefix in den LogEntries
                if (!string.IsNullOrWhiteSpace(LogPrefix))
                {
                    string strEntry = string.Empty;
                    // Parses the raw text into entries under the name "Unknown", so that each
                    // entry's message can be prefixed on its own.
                    Logging.LogFile logFile = Logging.LogFile.ParseContent("Unknown", strLogEntry);
                    foreach (var entry in logFile.Entries)
                    {
                        entry.Message = LogPrefix + entry.Message;
                        if (!string.IsNullOrWhiteSpace(strEntry))
                            strEntry += "\r\n";
                        // Entries are joined with CRLF and no trailing break; the Write below adds
                        // the last one. When parsing yields no entries, strEntry stays empty and
                        // only a line break is written.
                        strEntry += entry.ToString();
                    }
                    strLogEntry = strEntry;
                }

                Write(strLogEntry + "\r\n");
            }
        }

        #endregion

        #region Write

        /// <summary>
        /// Untyped messages and every typed summary are logged at Info level.
        /// </summary>
        private void WriteLog(string strLogMessage)
        {
            WriteLog(strLogMessage, OutputLevel.Info);
        }

        private void WriteLog(string strLogMessage, OutputLevel level)
        {
            WriteLog(strLogMessage, level, (Progress)null);
        }

        private void WriteLog(string strLogMessage, OutputLevel level, Progress progress)
        {
            if (string.IsNullOrEmpty(strLogMessage))
                return;

            // Uses the enum order: a level below Level is dropped. For example, with Level set to
            // Info, a Trace message does not reach the file.
            if (level < Level)
                return;

            Write(GetLogText(strLogMessage, level, progress));
        }

        private void WriteLog(string strLogMessage, OutputLevel level, Func<Progress> progressFunc)
        {
            if (string.IsNullOrEmpty(strLogMessage))
                return;

            if (level < Level)
                return;

            // The progress is taken and its line is written under one lock hold. This keeps a
            // progress snapshot and the line that reports it together relative to other threads.
            lock (s_lockObject)
            {
                Progress progress = progressFunc.Invoke();
                Write(GetLogText(strLogMessage, level, progress));
            }
        }

        private string GetLogText(string strLogMessage, OutputLevel level, Progress progress)
        {
            // A null progress or one with Total 0 adds nothing. Otherwise the progress's string
            // form is added after one space.
            string strProgress = progress == null || progress.Total == 0 ? string.Empty :
                string.Format(" {0}", progress);

            // The level text is right-aligned to five characters. For example, with timestamps
            // off, no progress, an empty prefix and a three-character level text "ABC", the
            // message "done" becomes "  ABC done" followed by CRLF. With timestamps on,
            // "dd.MM.yyyy HH:mm:ss " comes first.
            return string.Format("{0}{1,5}{2} {3}{4}\r\n", Command.OutputWithoutTimeStamp ? string.Empty : DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " ", level.ConvertOutputLevel(), strProgress, LogPrefix, strLogMessage);
        }

        private void Write(string strLogText)
        {
            try
            {
                lock (s_lockObject)
                {
                    // Verzeichnis erstellen
                    string strParentDirectory = Path.GetDirectoryName(LogFile);
                    // GetDirectoryName can return null or empty for a root path, so the directory
                    // is only created when a real parent path exists and is missing.
                    if (!string.IsNullOrWhiteSpace(strParentDirectory) &&
                        !Directory.Exists(strParentDirectory))
                        Directory.CreateDirectory(strParentDirectory);

                    // Datei immer öffnen und am Ende anhängen; leider kann man die Datei aufgrunde ihre
                    // Größe nicht lange offenhalten
                    using (FileStream fileStream = File.Open(LogFile, FileMode.Append,
                        FileAccess.Write, FileShare.ReadWrite))
                    {
                        // Encoding.UTF8.GetBytes emits no byte order mark, so repeated appends add
                        // plain text only. The stream was opened with FileShare.ReadWrite, so
                        // other handles can read or write the file while this entry is appended.
                        byte[] buffer = Encoding.UTF8.GetBytes(strLogText);
                        fileStream.Write(buffer, 0, buffer.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. The error goes directly to the inner output rather
                // than through this instance's Print, so it does not trigger another file write.
                // Without an inner output the error is dropped silently.
                Output?.Print(OutputLevel.Error, "Failed to log to file '" + LogFile + "'. Reason: " + ex.Message);
            }
        }

        #endregion
    }
}
