using System;
using System.Collections.Generic;

namespace PelleNex
{
    public class SubtaskTable
    {
        public SubtaskTable(string TaskId) { throw new NotImplementedException(); }
        public List<SubTask> GetFailedTasks() { throw new NotImplementedException(); }
        public List<SubTask> GetRunningTasks() { throw new NotImplementedException(); }
        public List<SubTask> GetPendingTasks() { throw new NotImplementedException(); }
        public int GetTaskCountByState(SyncTaskStatus s) { throw new NotImplementedException(); }
        public bool SetTaskState(SyncTaskStatus s) { throw new NotImplementedException(); }
        public bool SetTaskStateEx(SyncTaskStatus s) { throw new NotImplementedException(); }
        public bool DeleteSubTask(long Index) { throw new NotImplementedException(); }
        public bool Close() { throw new NotImplementedException(); }
    }
}
