/*
 * Turns a log file into an ordered list of LogEntry objects and answers questions about them.
 * Parse reads the whole file into a string, and ParseContent uses a single regex to split the text
 * into entries, each with a timestamp, a level, an optional progress marker and a message that may
 * span several lines. The last entry decides ServerState. The last progress markers give the
 * current step or action, and error entries together with the entries just before them form the
 * error summary. A blank or missing path gives an empty log whose path is "Undefined".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalmeZo.Common;

namespace GalmeZo.Output.Logging
{
    public class LogFile
    {
        /// <summary>
        /// The format is day.month.year with 24-hour time. It has to agree with the timestamp
        /// pattern in LOG_ENTRY_REGEX, and GetTimeStamp tries it before any fallback.
        /// </summary>
        public const string LOG_ENTRY_TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// Each match starts at a timestamp and level at the start of a line; the message runs
        /// across newlines until the next line that starts with a timestamp and level, so
        /// multi-line messages stay in one entry. Files write WARN, re-imported entries WARNING.
        /// </summary>
        private static readonly Regex LOG_ENTRY_REGEX = new Regex(@"^(?<timestamp>\d{2}\.\d{2}\.\d{4} \d{2}:\d{2}:\d{2})[ ]+(?<level>TRACE|INFO|WARN(?:ING)?|ERROR)[ ](?<progress>[[](?<progresstype>ACTION|STEP[ ])?[ ]*(?<progresscount>(?<progresscurrent>[0-9]+)\/(?<progresstotal>[0-9]+))[]])?[ ]?(?<message>(?:.|\n(?!\d{2}\.\d{2}\.\d{4} \d{2}:\d{2}:\d{2}[ ]+(TRACE|INFO|WARN(?:ING)?|ERROR)))*)", RegexOptions.Multiline | RegexOptions.Compiled);

        public String Path { get; }
        public IList<LogEntry> Entries { get; }

        /// <summary>
        /// Looks only at the last entry. An empty log is Waiting, and a message reading "Operation
        /// '…' succeeded." followed only by line breaks is Success. Otherwise, if any entry
        /// anywhere is an error, the state is RunningWithErrors, and if none is, it is Running.
        /// </summary>
        public ServerState ServerState
        {
            get
            {
                var lastEntry = GetLastEntry();
                if (lastEntry == null)
                {
                    return ServerState.Waiting;
                }
                if (Regex.IsMatch(lastEntry.Message, @"^Operation '.*' succeeded\.[\r\n]*$"))
                {
                    return ServerState.Success;
                }
                // Because of Multiline, ^ can match at any line start, so a failure line anywhere
                // in a multi-line last message counts. The success check has no such option and
                // must match at the start.
                if (Regex.IsMatch(lastEntry.Message, @"^Operation '.*' failed:(?:.|\n)*$", RegexOptions.Multiline))
                {
                    return ServerState.Failed;
                }
                return HasErrors() ? ServerState.RunningWithErrors : ServerState.Running;
            }
        }

        /// <summary>
        /// Used for the empty result when no file can be read; the placeholder path passes the
        /// non-blank path check.
        /// </summary>
        internal LogFile(IList<LogEntry> entries) : this("Undefined", entries)
        {
        }

        internal LogFile(String strPath, IList<LogEntry> entries)
        {
            // Both checks run before any assignment, so a LogFile never has a blank Path or null
            // Entries.
            if (String.IsNullOrWhiteSpace(strPath)) throw new ArgumentNullException(nameof(strPath));
            if (entries == null) throw new ArgumentNullException(nameof(entries));

            Path = strPath;
            Entries = entries;
        }

        public static LogFile Parse(String strLogFile)
        {
            var entries = new List<LogEntry>();

            // A null, blank or nonexistent path returns an empty log instead of throwing.
            if (String.IsNullOrWhiteSpace(strLogFile) || !File.Exists(strLogFile))
            {
                return new LogFile(entries);
            }

            String strContent;

            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            using (var fs = File.Open(strLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sr = new StreamReader(fs))
                {
                    strContent = sr.ReadToEnd();
                }
            }

            return ParseContent(strLogFile, strContent);
        }

        public static LogFile ParseContent(String strLogFile, String strContent)
        {
            // Matching starts only at lines that begin with a timestamp and a level, so any text
            // before the first such line is dropped.
            var matches = LOG_ENTRY_REGEX.Matches(strContent);
            IList<LogEntry> entries = new List<LogEntry>();

            foreach (Match match in matches)
            {
                var timeStamp = GetTimeStamp(match.Groups["timestamp"].Value);
                var loglevel = GetLoglevel(match.Groups["level"].Value);
                // An entry without a progress marker gets no progress.
                var progress = match.Groups["progress"].Success ? GetProgress(match.Groups["progresstype"].Value, match.Groups["progresscurrent"].Value, match.Groups["progresstotal"].Value) : null;
                // The message runs up to the line break before the next entry, and TrimEnd strips
                // trailing CR, LF and spaces, so stored messages never end with them.
                var message = match.Groups["message"].Value;

                var entry = new LogEntry()
                {
                    Timestamp = timeStamp,
                    Level = loglevel,
                    Progress = progress,
                    Message = message.TrimEnd('\r', '\n', ' '),
                };

                entries.Add(entry);
            }

            return new LogFile(strLogFile, entries);
        }

        /// <summary>
        /// For Step, only a step logged after the last action counts: [Action, Step, Action]
        /// returns null, while [Action, Step] returns the step. With no step at all, its index is
        /// -1, which is never greater than the action's index, so null is returned. Any other type
        /// returns the last entry of that type, or null.
        /// </summary>
        public LogEntry GetLastEntryByProgressType(ProgressType type)
        {
            // hole den letzten Eintrag
            if (type == ProgressType.Step)
            {
                var step = Entries.LastOrDefault(e => e.Progress != null && e.Progress.Type == ProgressType.Step);
                var act = Entries.LastOrDefault(e => e.Progress != null && e.Progress.Type == ProgressType.Action);

                // Step zuerst vorkommen und Action danach
                // => also ist der zuordenbare Step nicht mehr vorhanden
                if (Entries.IndexOf(step) <= Entries.IndexOf(act))
                {
                    return null;
                }

                return step;
            }
            else
            {
                return Entries.LastOrDefault(e => e.Progress != null && e.Progress.Type == type);
            }
        }

        /// <summary>
        /// Returns null for an empty log.
        /// </summary>
        public LogEntry GetLastEntry()
        {
            return Entries.LastOrDefault();
        }

        public Boolean HasEntries()
        {
            return Entries.Any();
        }

        public Boolean HasErrors()
        {
            return Entries.Any(e => e.Level == OutputLevel.Error);
        }

        /// <summary>
        /// Walks the errors in log order. For each one it adds the entry just before it (none when
        /// the error is first), then the error itself, and skips anything already added. So X, E1,
        /// E2 gives [X, E1, E2] without duplicates.
        /// </summary>
        public IList<LogEntry> GetErrorSummary()
        {
            // Finde alle Errors
            var allErrorEntries = Entries.Where(e => e.Level == OutputLevel.Error).ToList();

            // Erzeuge neue Liste
            IList<LogEntry> entries = new List<LogEntry>();

            foreach (var errorEntry in allErrorEntries)
            {
                // Vorheriger Eintrag (falls vorhanden)
                LogEntry progressEntry = null;

                // Index des Eintrages in der Liste
                var index = Entries.IndexOf(errorEntry);

                // Nimm den Eintrag vor dem Fehler - falls es ihn gibt
                if (index > 0)
                {
                    progressEntry = Entries[index - 1];
                }

                // Füge den vorherigen Eintrag ein - wenn Vorhanden UND noch nicht in Liste
                if (progressEntry != null && !entries.Contains(progressEntry))
                {
                    entries.Add(progressEntry);
                }

                // Füge den Error ein - wenn noch nicht in Liste
                if (!entries.Contains(errorEntry))
                {
                    entries.Add(errorEntry);
                }
            }

            return entries;
        }

        public override String ToString()
        {
            return $"{Path} ({Entries.Count} entries)";
        }

        /// <summary>
        /// Tries the exact format with the current culture first (null provider), then falls back
        /// to a lenient en-US parse. If both fail, the result is DateTime.MinValue rather than an
        /// exception.
        /// </summary>
        private static DateTime GetTimeStamp(String strData)
        {
            if (String.IsNullOrWhiteSpace(strData)) throw new ArgumentNullException(nameof(strData));

            if (!DateTime.TryParseExact(strData, LOG_ENTRY_TIMESTAMP_FORMAT, null, DateTimeStyles.None, out var result))
            {
                // if normal parsing does not work, try with en-US culture
                DateTime.TryParse(strData, CultureInfo.CreateSpecificCulture("en-US"), DateTimeStyles.None, out result);
            }
            return result;
        }

        /// <summary>
        /// Compares after trimming and upper-casing. Blank or unknown levels become Info, and both
        /// WARN and WARNING map to Warning.
        /// </summary>
        private static OutputLevel GetLoglevel(String strLevel)
        {
            if (String.IsNullOrWhiteSpace(strLevel)) return OutputLevel.Info;

            switch (strLevel.Trim().ToUpper())
            {
                case "TRACE":
                    return OutputLevel.Trace;
                case "INFO":
                    return OutputLevel.Info;
                case "WARN":
                case "WARNING":
                    return OutputLevel.Warning;
                case "ERROR":
                    return OutputLevel.Error;
                default:
                    return OutputLevel.Info;
            }
        }

        /// <summary>
        /// "[STEP 3/10]" gives Step with 3 and 10. The regex only admits digits, but a number too
        /// large for Int32 makes TryParse fail and leaves 0.
        /// </summary>
        private static Progress GetProgress(String strType, String strCurrent, String strTotal)
        {
            var progressType = GetProgressType(strType);
            Int32.TryParse(strCurrent, out var current);
            Int32.TryParse(strTotal, out var total);

            return new Progress(progressType, current, total);
        }

        /// <summary>
        /// Only "ACTION", in any case, gives Action. An empty type, as in "[3/10]", or the captured
        /// "STEP " gives Step.
        /// </summary>
        private static ProgressType GetProgressType(String strType)
        {
            if (String.IsNullOrWhiteSpace(strType)) return ProgressType.Step;

            if (strType.Trim().ToUpper() == "ACTION") return ProgressType.Action;

            return ProgressType.Step;
        }
    }
}
