/*
 * Holds one log record (time, level, optional progress, message) and formats it as a line; the
 * progress is shown only when present and its total is positive.
 */
using GalmeZo.Common;
using System;

namespace GalmeZo.Output.Logging {
    public class LogEntry {
        public DateTime Timestamp { get; set; }
        public OutputLevel Level { get; set; }
        public Progress Progress { get; set; }
        public string Message { get; set; }

        public override string ToString() {
            return $"{Timestamp.ToString("dd.MM.yyyy HH:mm:ss")} {Level.ToString().ToUpper(),5}" +
                    $"{(Progress is null || Progress.Total <= 0 ? string.Empty : $" {Progress}")} " +
                    $"{Message}";
        }
    }
}
