using System;

namespace PelleNex
{
    public class SubTask
    {
        public long Index { get; set; }
        public string TaskName { get; set; }
        public string Para1 { get; set; }
        public string Para2 { get; set; }
        public string Para3 { get; set; }
        public long TotalSize { get; set; }
        public DateTime CreateTime { get; set; }
        public int TaskState { get; set; }
        public string Reason { get; set; }

        public static string GetTaskIcon(string TaskName) { throw new NotImplementedException(); }
        public static string GetTaskDisplayName(string TaskName) { throw new NotImplementedException(); }
    }
}
