using System;
using System.Collections.Generic;

namespace PelleNex
{
    public class ScheduledTask
    {
        public ScheduledTask(WOSCheduledTask t) { throw new NotImplementedException(); }
        public string TaskId { get { throw new NotImplementedException(); } }
        public string TaskDesc { get { throw new NotImplementedException(); } }
        public SyncTaskStatus TaskState { get { throw new NotImplementedException(); } }
        public DateTime LastRunTime { get { throw new NotImplementedException(); } }
        public DateTime NextRunTime { get { throw new NotImplementedException(); } }
        public long TotalTaskCount { get { throw new NotImplementedException(); } }
        public long ProcessedCount { get { throw new NotImplementedException(); } }
        public long FailedCount { get { throw new NotImplementedException(); } }
        public long SkipCount { get { throw new NotImplementedException(); } }
        public void StartProcess() { throw new NotImplementedException(); }
        public void StopProcess() { throw new NotImplementedException(); }
        public bool AddSubTask(string TaskName, bool CheckDup, string Para1, string Para2, string Para3, long Size) { throw new NotImplementedException(); }
        public bool AddSyncTasks(List<SubTask> Tasks) { throw new NotImplementedException(); }
        public bool Pause() { throw new NotImplementedException(); }
        public bool Resume() { throw new NotImplementedException(); }
        // wakes every running task so that it reads its state again
        public static void OnScheduleTaskChanged() { throw new NotImplementedException(); }
    }
}
