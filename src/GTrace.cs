using System;
using System.IO;
using user;

namespace PelleNex
{
    /*
     * The client's log: <profile>/pellenex.log. Trace* lines are written while tracing is on,
     * Audit* lines always. The tracing switch is kept in the settings.
     */
    public static class GTrace
    {
        public static bool mTraceEnabled = true;
        private static string mLogFile = null;
        private static readonly object mLock = new object();

        public static void Initialize(string ProfileFolder)
        {
            mLogFile = Path.Combine(ProfileFolder, "pellenex.log");
            string saved = CSSettings.GetSingleUserSetting("CanTrace", "device");
            if (!string.IsNullOrEmpty(saved))
                bool.TryParse(saved, out mTraceEnabled);
        }

        public static void TraceI(string s) { if (mTraceEnabled) Write("I", s); }
        public static void TraceW(string s) { if (mTraceEnabled) Write("W", s); }
        public static void TraceE(string s) { if (mTraceEnabled) Write("E", s); }
        public static void TraceV(string s) { if (mTraceEnabled) Write("V", s); }

        public static void TraceException(string s, Exception e)
        {
            TraceE(s + " " + e);
        }

        public static void AuditI(string s) { Write("AI", s); }
        public static void AuditW(string s) { Write("AW", s); }

        public static bool IsTraceEnabled()
        {
            return mTraceEnabled;
        }

        public static Result ToggleDebugTrace(string Value)
        {
            Result r = new Result();
            bool enable;
            if (!bool.TryParse(Value, out enable))
            {
                r.Reason = "Bad value:" + Value;
                return r;
            }
            mTraceEnabled = enable;
            r.Success = CSSettings.AddOrUpdateUserSetting("CanTrace", enable.ToString(), "device");
            AuditI("[trace]" + (enable ? "enabled" : "disabled"));
            return r;
        }

        private static void Write(string Level, string s)
        {
            if (mLogFile == null)
                return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Level + "][" + Environment.CurrentManagedThreadId + "]" + s + Environment.NewLine;
            lock (mLock)
            {
                try
                {
                    File.AppendAllText(mLogFile, line);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
