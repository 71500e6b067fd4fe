/*
 * Reports collector errors to the Windows Event Log and can also echo a shortened copy to the
 * console. When the Event Log write throws, the entry goes to a log file under the temp folder
 * with a UTC timestamp. If that also fails, it goes to Trace. Failures in these fallback steps are
 * swallowed, so a logging problem does not surface to the caller.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace RenvelioCollectRawConsole
{
    public static class CollectorErrorLogger
    {
        /// <summary>
        /// When set, each message is also printed to the console; this changes nothing that is
        /// written to the logs.
        /// </summary>
        public static bool Echo;

        private static readonly object FileLock = new object();

        public static void Write(string source, string message, int eventId, EventLogEntryType entryType = EventLogEntryType.Error)
        {
            // A null or blank source falls back to "PelreRia", both for the Event Log source and
            // for the bracketed tag.
            string sourceName = string.IsNullOrWhiteSpace(source) ? "PelreRia" : source;
            if (Echo)
            {
                string shown = message ?? "";
                // The console copy drops everything up to and including the line holding "Line: ".
                // For example, "Failed\nLine: 42\nTimeout" shows as "Timeout". With no newline
                // after the marker, the text is kept whole, and the logs always get the full
                // message.
                int line = shown.IndexOf("Line: ", StringComparison.Ordinal);
                if (line >= 0)
                {
                    int end = shown.IndexOf('\n', line);
                    if (end >= 0) shown = shown.Substring(end + 1);
                }
                Console.WriteLine("  [" + sourceName + "] " + shown.Trim());
            }
            try
            {
                // This throws if, for example, the source is not registered and the process lacks
                // the rights to create it; that is what sends the entry to the file fallback.
                EventLog.WriteEntry(sourceName, message, entryType, eventId);
            }
            catch (Exception eventLogEx)
            {
                string payload = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) +
                                 " [" + sourceName + "] " + message +
                                 Environment.NewLine +
                                 "Event Log unavailable: " + eventLogEx.Message +
                                 Environment.NewLine;
                try
                {
                    // Use a user Temp folder; the service often runs from a read-only Program Files
                    // path, which makes AppendAllText throw and hides the real cause.
                    string dir = Path.Combine(Path.GetTempPath(), "PelreRia");
                    // The lock serializes appends from threads in this process, so two payloads
                    // are not interleaved in the file.
                    lock (FileLock)
                    {
                        Directory.CreateDirectory(dir);
                        File.AppendAllText(Path.Combine(dir, "CollectorErrors.log"), payload);
                    }
                }
                catch (Exception fileEx)
                {
                    try { Trace.TraceError(payload + "File log unavailable: " + fileEx.Message); }
                    catch { }
                }
            }
        }
    }
}
