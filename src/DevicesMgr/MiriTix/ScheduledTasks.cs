using System;
using System.Collections.Generic;

namespace PelleNex
{
    public class WOSCheduledTask
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        public string StartTime { get; set; }
        public string TaskCmdLine { get; set; }
        public int TaskState { get; set; }
        public int SubState { get; set; }
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Failed { get; set; }
        public int Running { get; set; }
    }

    public static class ScheduledTasks
    {
        public static bool Initialize() { throw new NotImplementedException(); }
        public static bool Initialize(bool InitSchema) { throw new NotImplementedException(); }
        public static void UnInitialize() { throw new NotImplementedException(); }
        public static List<WOSCheduledTask> GetScheduleTasks() { throw new NotImplementedException(); }
        public static bool AddScheduledTask(WOSCheduledTask t) { throw new NotImplementedException(); }
        public static WOSCheduledTask GetTaskByDesc(string Desc) { throw new NotImplementedException(); }
        public static WOSCheduledTask GetTaskByTaskId(string TaskId) { throw new NotImplementedException(); }
        public static void SetTaskState(string TaskId, SyncTaskStatus s) { throw new NotImplementedException(); }
        public static void StartTaskNow(string TaskId) { throw new NotImplementedException(); }
        public static bool DeleteTask(string TaskId) { throw new NotImplementedException(); }
    }
}
