using System;
using System.Threading;

namespace PelleNex
{
    public static class CommonUtilsShared
    {
        public static string GetRelativeTimeString(DateTime t)
        {
            if (t == DateTime.MinValue)
                return "Never";
            return SpanString(DateTime.Now - t) + " ago";
        }

        public static string GetRelativeFutureTimeString(DateTime t)
        {
            if (t == DateTime.MinValue || t == DateTime.MaxValue)
                return "Not scheduled";
            TimeSpan ts = t - DateTime.Now;
            if (ts.TotalSeconds <= 0)
                return "Now";
            return "in " + SpanString(ts);
        }

        private static string SpanString(TimeSpan ts)
        {
            if (ts.TotalSeconds < 60) return (int)ts.TotalSeconds + " seconds";
            if (ts.TotalMinutes < 60) return (int)ts.TotalMinutes + " minutes";
            if (ts.TotalHours < 24) return (int)ts.TotalHours + " hours";
            return (int)ts.TotalDays + " days";
        }

        public static void Sleep(int Milliseconds)
        {
            Thread.Sleep(Milliseconds);
        }

        public static string FormatBytes(long Bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double v = Bytes;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1)
            {
                v /= 1024;
                i++;
            }
            return (i == 0 ? Bytes.ToString() : v.ToString("0.##")) + " " + units[i];
        }
    }
}
