/*
 * Writes the program's results and status messages to the console. Each typed Print overload turns
 * its argument into text through a helper or manager class and hands it to WriteLog. In verbose
 * mode of the held Command, WriteLog prefixes a timestamp, the level and the progress; Write then
 * trims trailing line breaks and calls Console.WriteLine. Level filters only the overloads that
 * take a level, and most other overloads write at Info without that check. Clone copies the
 * command and level into a new instance.
 */
using GalmeZo.Common;
using GalmeZo.DataFile;
using GalmeZo.DataFile.Model;
using GalmeZo.FormatTypes.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.License;
using GalmeZo.Output.JSON;
using GalmeZo.Output.Logging;
using GalmeZo.Packaging.Package;
using GalmeZo.SQLObjects.Model;
using NuGet.Packaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GalmeZo.Output
{
    public class StandardOutput : IOutput
    {
        /// <summary>
        /// The minimum level for the level-taking Print overloads; messages ordered below it are
        /// dropped. The constructor sets it to Info.
        /// </summary>
        public OutputLevel Level { get; set; }
        private Command Command { get; set; }

        /// <summary>
        /// Delegates with a fresh Command; Clone uses this and then overwrites Command and Level
        /// through its initializer.
        /// </summary>
        public StandardOutput() : this(new Command()) { }
        /// <summary>
        /// Taken only by the WriteLog overload that calls a progress callback, so the callback and
        /// the console write run as one step.
        /// </summary>
        private readonly object objLock = new object();

        public StandardOutput(Command command) {
            if (command == null) {
                throw new ArgumentNullException("command");
            }
            this.Command = command;
            this.Level = OutputLevel.Info;
        }

        public void Print(OutputLevel level, string strMessage) {
            // Returns without writing when the message level orders below the configured Level.
            if (level < Level) { return; }
            this.WriteLog(strMessage, level);
        }

        public void Print(OutputLevel level, Progress progress, string strMessage) {
            if (level < Level) { return; }
            this.WriteLog(strMessage, level, progress);
        }

        /// <summary>
        /// The callback itself is called later, and only in verbose mode, so the progress reflects
        /// the moment of writing.
        /// </summary>
        public void Print(OutputLevel level, Func<Progress> progressFunc, string strMessage) {
            if (level < Level) { return; }
            this.WriteLog(strMessage, level, progressFunc);
        }

        public void Print(params string[] data) {
            // A null array prints nothing, while an empty array is still passed to the helper.
            if (data == null) { return; }
            
            this.WriteLog(LogHelper.GetMessage(data));
        }

        /// <summary>
        /// Unlike the params overloads, this goes through the Level filter at Info.
        /// </summary>
        public void Print(string strMessage)
        {
            this.Print(OutputLevel.Info, strMessage);
        }

        public void Print(params Tuple<string, string>[] data)
        {
            if (data == null) { return; }

            this.WriteLog(LogHelper.GetMessage(data));
        }

        public void Print(IEnumerable<IPackage> packages) {
            if (packages == null) { return; }
            
            this.WriteLog(LogHelper.GetMessage(packages));
        }

        public void Print(ICollection<PackageDependencyInfo> dependencies) {
            if (dependencies == null) { return; }
            
            this.WriteLog(LogHelper.GetMessage(dependencies));
        }

        public void Print(JSONDBDependencies dependencies)
        {
            this.WriteLog(LogHelper.GetMessage(dependencies));
        }

        public void Print(Manifest manifest) {
            // A manifest without Metadata prints nothing, just like a null manifest.
            if (manifest?.Metadata == null) { return; }
            
            this.WriteLog(ManifestHelper.GetManifestSummary(manifest));
        }

        public void Print(ILicence license) {
            if (license == null) { return; }

            this.WriteLog(LicenceManager.GetLicenceSummary(license));
        }

        public void Print(ICollection<IndivPackage> indivPackages) {
            // An empty collection also prints nothing here, whereas the other collection overloads
            // pass empty input on to the helper.
            if (indivPackages == null || !indivPackages.Any()) { return; }

            this.WriteLog(LogHelper.GetMessage(indivPackages));
        }

        public void Print(SQLObject sqlObject) {
            if (sqlObject == null) { return; }

            this.WriteLog(LogHelper.GetMessage(sqlObject));
        }

        public void Print(ICollection<Template> templates) {
            if (templates == null) { return; }

            this.WriteLog(LogHelper.GetMessage(templates));
        }

        public void Print(Template template) {
            if (template == null) { return; }

            this.WriteLog(TemplateManager.GetTemplateSummary(template));
        }

        public void Print(Container container) {
            if (container == null) { return; }
            
            this.WriteLog(DataFileManager.GetContainerCompareSummary(container));
        }

        /// <summary>
        /// There is no null check, so null reaches LogHelper unchanged.
        /// </summary>
        public void Print(ICollection<FormatConverter> formatConverters) {
            this.WriteLog(LogHelper.GetMessage(formatConverters));
        }

        public void Print(ICollection<FormatType> formatTypes) {
            this.WriteLog(LogHelper.GetMessage(formatTypes));
        }

        public void Print(ICollection<JSONDatabaseDifference> differences)
        {
            this.WriteLog(LogHelper.GetMessage(differences));
        }
        public void Print(ICollection<JSONIndivStandardDifference> differences)
        {
            this.WriteLog(LogHelper.GetMessage(differences));
        }

        public void Print(ICollection<JSONServerState> states) {
            this.WriteLog(LogHelper.GetMessage(states));
        }

        public void Print(ICollection<JSONServerInformation> informations) {
            this.WriteLog(LogHelper.GetMessage(informations));
        }

        public void Print(ICollection<JSONNameValue> infos)
        {
            this.WriteLog(LogHelper.GetMessage(infos));
        }

        /// <summary>
        /// The clone holds the same Command reference rather than a copy.
        /// </summary>
        public IOutput Clone() {
            return new StandardOutput {
                Command = this.Command,
                Level = this.Level
            };
        }
        
        /// <summary>
        /// Writes an already formatted entry as is, apart from trimming trailing line breaks, with
        /// no prefix and no level check.
        /// </summary>
        public void Import(string strLogEntry) {
            if (string.IsNullOrWhiteSpace(strLogEntry)) {
                return;
            }
            Write(strLogEntry);
        }

        public void PrintBeforeExecution(Command command)
        {
            // Verbosity comes from this instance's Command, while the operation name and the
            // progress come from the command passed in. These start and success messages appear
            // only in verbose mode at Trace and bypass the Level filter.
            if (this.Command.Verbose)
            {
                AssemblyName an = Assembly.GetExecutingAssembly().GetName();
                // The command's arguments are joined with single spaces.
                this.WriteLog($"Executing operation '{command.Operation.LongCommand}' ({an.Name}.exe Version: {an.Version}. " +
                    $"Arguments: {string.Join(" ", command.ObfuscatedArguments)})...", OutputLevel.Trace, command.Progress[ProgressType.Action]);
            }
        }

        public void PrintAfterSuccessfullExcution(Command command)
        {
            if (this.Command.Verbose)
            {
                this.WriteLog($"Operation '{command.Operation.LongCommand}' succeeded.", OutputLevel.Trace, command.Progress[ProgressType.Action]);
            }
        }

        /// <summary>
        /// A failure is always written: in verbose mode it is wrapped with the operation name,
        /// otherwise only the bare error text is written.
        /// </summary>
        public void PrintAfterFailedExecution(Command command, string strErrorMessage)
        {
            if (this.Command.Verbose)
            {
                this.WriteLog($"Operation '{command.Operation.LongCommand}' failed: {strErrorMessage}", OutputLevel.Error, command.Progress[ProgressType.Action]);
            }
            else
            {
                this.WriteLog(strErrorMessage, OutputLevel.Error, command.Progress[ProgressType.Action]);
            }
        }

        private void WriteLog(string strMessage) {
            this.WriteLog(strMessage, OutputLevel.Info);
        }

        private void WriteLog(string strMessage, OutputLevel level) {
            this.WriteLog(strMessage, level, (Progress)null);
        }

        /// <summary>
        /// In non-verbose mode the level and progress are discarded and the message is written raw.
        /// </summary>
        private void WriteLog(string strMessage, OutputLevel level, Progress progress) {
            string strLog = strMessage;
            if (Command.Verbose) {
                strLog = GetLogText(strMessage, level, progress);
            }

            Write(strLog);
        }

        private void WriteLog(string strMessage, OutputLevel level, Func<Progress> progressFunc) {
            lock (this.objLock) {
                string strLog = strMessage;
                if (Command.Verbose) {
                    // The callback is never invoked outside verbose mode.
                    Progress progress = progressFunc.Invoke();
                    strLog = GetLogText(strMessage, level, progress);
                }

                Write(strLog);
            }
        }

        private string GetLogText(string strMessage, OutputLevel level, Progress progress)
        {
            // A zero total hides the progress. The result looks like "dd.MM.yyyy HH:mm:ss "
            // followed by the level right-aligned to width 5, then " progress" if present, a space
            // and the message, so a four-character level gets one leading space.
            string strProgress = progress == null || progress.Total == 0 ? string.Empty : $" {progress}";
            // OutputWithoutTimeStamp drops both the timestamp and its trailing space.
            string strTimestamp = !this.Command.OutputWithoutTimeStamp ? DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " : string.Empty;
            return $"{strTimestamp}{LogHelper.ConvertOutputLevel(level),5}{strProgress} {strMessage}";
        }

        private static void Write(string strLog) {
            // Trailing CR/LF are removed so WriteLine adds no blank line; null or whitespace-only
            // text skips trimming and is written as is.
            if (!string.IsNullOrWhiteSpace(strLog)) {
                strLog = strLog.TrimEnd('\r', '\n');
            }
            Console.WriteLine(strLog);
        }
    }
}
