/*
 * Sends log text to GTrace at info level, and writes each log entry except Trace ones as padded
 * severity, local time, source and message.
 */
using System;

namespace PelleNex
{
    public class LogWriter
    {
        public LogWriter()
        {
        }

        public void WriteLine(string value, params object[] args)
        {
            WriteLine(String.Format (value,args));
        }
        public void WriteLine(string value)
        {
            GTrace.TraceI(value);
        }
        public void OnLogEntryAdded(object sender, Utilities.LogEntry entry)
        {
                if (entry.Severity == Utilities.Severity.Trace)
                    return;

                string time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); // 2011-09-26 00:18:04
                // The message is passed as an argument, so braces inside it are not read as format
                // items.
                WriteLine("{0} {1} [{2}] {3}", entry.Severity.ToString().PadRight(12), time, entry.Source, entry.Message);
        }
    }
}
