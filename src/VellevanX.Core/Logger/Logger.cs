/*
 * Event IDs and a helper that writes entries to the Windows event log. WriteMessage registers the
 * caller's source under the Application log the first time it is seen and then writes the entry.
 * Both WriteException overloads go through WriteMessage as Error entries.
 */
using System;
using System.Diagnostics;

namespace VellevanX.Core.Logger
{
    public enum LoggingEvents
    {
        /// <summary>
        /// Sits one above 4097, the default ID that WriteMessage uses.
        /// </summary>
        WebApiReturn = 4098,
    }

    public class Logger
    {
        /// <summary>Writes to the system's event log under the caller's source.</summary>
        public static class SystemEventLog
        {
            public static void WriteMessage(string source, string message, EventLogEntryType type, int eventID = 4097, short category = 0)
            {
                // Registering a new event source in Windows needs administrative rights, so the
                // first write for an unregistered source can fail under a limited account.
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, "Application");
                EventLog.WriteEntry(source, message, type, eventID, category);
            }

            public static void WriteException(string source, Exception ex, int eventID = 4097, short category = 0)
            {
                WriteMessage(source, ex.ToString(), EventLogEntryType.Error, eventID, category);
            }

            public static void WriteException(string source, string context, Exception ex)
            {
                // Puts the context line above the exception text and uses the defaults 4097 and
                // category 0.
                WriteMessage(source, context + Environment.NewLine + ex, EventLogEntryType.Error);
            }
        }
    }
}
