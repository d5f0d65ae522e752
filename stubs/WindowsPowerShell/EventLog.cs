// Stand-in for the Windows event log: each entry becomes one line on standard error, and the
// sources created are remembered for the life of the process.
using System.Collections.Generic;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
        SuccessAudit = 8,
        FailureAudit = 16
    }

    /// <summary>
    /// Writes entries to the event log.
    /// </summary>
    public static class EventLog
    {
        private static readonly HashSet<string> m_Sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool SourceExists(string source)
        {
            lock (m_Sources)
                return m_Sources.Contains(source);
        }

        public static void CreateEventSource(string source, string logName)
        {
            lock (m_Sources)
                m_Sources.Add(source);
        }

        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID)
        {
            Console.Error.WriteLine(source + " " + type + ": " + message.Replace(Environment.NewLine, " "));
        }
    }
}
