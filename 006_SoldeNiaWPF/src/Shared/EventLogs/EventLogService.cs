/*
 * Formats each entry as a tab-separated line of local time, entry type, source and message, and
 * appends it to LogFile under a lock, creating the folder first. The shorter WriteEntry overloads
 * fill in the stored source, and the overload with a method name puts "method: " before the
 * message. Each overload returns whether the line was written.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SoldeNia.WPF.Shared.EventLogs
{
    /// <summary>
    /// The program's event log: a text file, one line an entry, in the Logs folder of the user's
    /// local application data. An entry whose level is above the verbosity is not written.
    /// </summary>
    public static class EventLogService
    {
        private static readonly object sync = new();
        private static string source = "SoldeNia";
        /// <summary>
        /// With the default of 1, entries at the default level 1 are written; SetVerbosity(0)
        /// filters them all out, since 1 &gt; 0.
        /// </summary>
        private static int verbosity = 1;

        public static string LogFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeNia", "Logs", "EventLog.txt");

        public static void SetSource(string name) => source = name;

        public static void SetVerbosity(int level) => verbosity = level;

        public static bool WriteEntry(string message) => WriteEntry(source, message);

        public static bool WriteEntry(string message, EventLogEntryType type, int level = 1) => WriteEntry(source, message, type, level);

        public static bool WriteEntry(string source, string message, EventLogEntryType type = EventLogEntryType.Information, int level = 1)
        {
            if (level > verbosity)
            {
                return false;
            }

            // Newlines become " | " so an entry stays on one line; Environment.NewLine is replaced
            // first, so a Windows \r\n pair turns into one separator.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{type}\t{source}\t{message?.Replace(Environment.NewLine, " | ").Replace("\n", " | ")}{Environment.NewLine}";
            // Keeps appends from several threads of this process from interleaving.
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, line);
                    return true;
                }
                catch (IOException)
                {
                    // Only I/O errors turn into false; other exceptions reach the caller.
                    return false;
                }
            }
        }

        public static bool WriteEntry(string source, string method, string message, EventLogEntryType type = EventLogEntryType.Information, int level = 1)
            => WriteEntry(source, $"{method}: {message}", type, level);
    }
}
