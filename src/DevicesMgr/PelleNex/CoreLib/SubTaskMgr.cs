/*
 * Static helpers answer questions about the subtasks of one task id. Each call builds a new
 * SubtaskTable for that id and hands the work to it, so nothing is kept between calls. Failed
 * counts add the rejected and deferred states, pending means the allow state, and running means
 * the processing state. GetSystemFailedTasks joins the failure lists of the two system sync task
 * ids.
 */
using System;
using System.Collections.Generic;

namespace PelleNex
{
    public class SubTaskMgr
    {
        public static List<SubTask> GetFailedTasks(string TaskId)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);
            return stm.GetFailedTasks();
        }

        public static List<SubTask> GetRunningTasks(string TaskId)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);
            return stm.GetRunningTasks();
        }

        public static List<SubTask> GetPendingTasks(string TaskId)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);
            return stm.GetPendingTasks();
        }

        public static int GetPendingTaskCount(string TaskId)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);

            return stm.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
        }

        public static int GetFailedTaskCount(string TaskId)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);

            // Failed covers two states, so 2 rejected plus 3 deferred gives 5.
            return stm.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_REJECTED) + stm.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_DEFERRED);
        }


        public static List<SubTask> GetSystemFailedTasks()
        {
            // If the first list has 31 or more entries, it is returned as is and down-sync
            // failures are left out. With exactly 30 entries, the second list is still fetched and
            // merged.
            List<SubTask> ret = GetFailedTasks(TaskScheduler.SystemSyncTaskId);

            if(ret != null && ret.Count > 30)
                return ret;

            List<SubTask> result2 = GetFailedTasks(TaskScheduler.SystemSyncDownTaskId);

            // A null or empty second list leaves the first result unchanged, and that result may
            // itself be null.
            if(result2 == null || result2.Count == 0)
                return ret;

            if(ret == null)
                return result2;

            // Appends into the first list in place, so up-sync failures come before down-sync
            // ones.
            foreach(SubTask st in result2)
                ret.Add(st);

            return ret;
        }

        public static bool GetTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Pending)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);

            Failed = stm.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_REJECTED) + stm.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_DEFERRED);
            Running = stm.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING);
            Pending = stm.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
            // TotalSub sums only these three groups, so 1 failed, 2 running and 4 pending give 7.
            // Subtasks in any other state are not counted.
            TotalSub = Failed + Running + Pending;

            // Returns true whatever the counts are.
            return true;
        }
        public static bool SetTaskState(string TaskId, SyncTaskStatus TaskState)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);

            return stm.SetTaskState(TaskState);
        }

        public static bool DeleteSubTask(string TaskId, Int64 Index)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);

            return stm.DeleteSubTask(Index);
        }

        public static bool SetTaskStateEx(string TaskId, SyncTaskStatus TaskState)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);

            return stm.SetTaskStateEx(TaskState);
        }

        public static bool Close(string TaskId)
        {
            SubtaskTable stm = new SubtaskTable(TaskId);

            return stm.Close();
        }

    }


}
