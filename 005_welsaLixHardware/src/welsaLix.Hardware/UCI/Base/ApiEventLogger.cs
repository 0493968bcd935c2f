/*
 * Keeps static state for API event logging. WriteHeader records the start time, loads the CSV
 * event text from StringTable, and builds a heading that embeds the current local time and ends in
 * two line breaks.
 */
using System;

namespace welsaLix.Hardware.UCI.Base
{
    public class ApiEventLog
    {
        private static DateTime startTime;
        private static string csvEvent;
        private static string csvHeading;

        internal enum LogSeverity : byte
        {
            APIEVENT = 0,
            Warning = 1,
            Error = 2,
        }

        /// <summary>
        /// Call this before anything reads startTime, csvEvent or csvHeading. Until then they hold
        /// their defaults: DateTime.MinValue and null.
        /// </summary>
        internal static void WriteHeader()
        {
            startTime = DateTime.Now;
            csvEvent = StringTable.Get(19399);
            csvHeading = StringTable.Get(19411) + DateTime.Now + StringTable.Get(19440) +
                         System.Environment.NewLine + System.Environment.NewLine;
        }

        internal static void Trace(string filename = null)
        {
        }

        internal static void Write(string eventDesc, LogSeverity type, uint eventId = 0)
        {
        }

        internal static void Flush()
        {
        }
    }
}
