/*
 * Forwards pause, resume, start-now and delete requests for a task ID to the static TaskScheduler
 * and returns its WOSRESULT unchanged, and forwards sub-task deletion to SubTaskMgr. The three
 * sync helpers read the two shared IDs TaskScheduler.SystemSyncTaskId (upload) and
 * SystemSyncDownTaskId (download), log both, then apply the same single-task method to each ID
 * that is non-empty, upload first. Their per-task results are discarded, so a caller learns
 * nothing about a failure. If neither ID is set, they only log.
 */
using System;

namespace PelleNex
{
    /// <summary>
    /// 设备任务调度器
    /// </summary>
    public class DevScheduler:ITaskSchedulerInterface
    {
        /// <summary>
        /// 暂停任务
        /// </summary>
        /// <param name="TaskId">任务ID</param>
        /// <returns>成功返回WOSRESULT.WR_SUCCESS</returns>
        public WOSRESULT PauseScheduledTask(string TaskId)
        {
            //暂停任务
            return TaskScheduler.PauseScheduledTask(TaskId);
        }

        /// <summary>
        /// 恢复任务
        /// </summary>
        /// <param name="TaskId">恢复任务ID</param>
        /// <returns>成功返回WOSRESULT.WR_SUCCESS</returns>
        public WOSRESULT ResumeScheduledTask(string TaskId)
        {
            // The ID is passed on as given; this method adds no check of its own.
            return TaskScheduler.ResumeScheduledTask(TaskId);
        }

        /// <summary>
        /// 立刻启动任务
        /// </summary>
        /// <param name="TaskId">任务ID</param>
        /// <returns>成功返回WOSRESULT.WR_SUCCESS</returns>
        public WOSRESULT StartNowScheduledTask(string TaskId)
        {
            // Runs the task at once through the scheduler.
            return TaskScheduler.StartNowScheduledTask(TaskId);
        }

        /// <summary>
        /// 删除调度器上的任务
        /// </summary>
        /// <param name="TaskId">任务ID</param>
        /// <returns>成功返回WOSRESULT.WR_SUCCESS</returns>
        public WOSRESULT DeleteScheduledTask(string TaskId)
        {
            // The returned result is the only sign of whether the delete took effect.
            return TaskScheduler.DeleteScheduledTask(TaskId);
        }

        /// <summary>
        /// 暂停上下行任务
        /// </summary>
        public void PauseSyncTask()
        {
            // A null or empty ID is logged as empty text, so the log shows which of the two tasks
            // will be skipped below.
            GTrace.TraceI("[devScheduler][PauseSyncTask]TaskScheduler.SystemSyncTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId) ? "" : TaskScheduler.SystemSyncTaskId));
            // Logged before any action, so the trace records the IDs even if a later call throws.
            GTrace.TraceI("[devScheduler][PauseSyncTask]TaskScheduler.SystemSyncDownTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId) ? "" : TaskScheduler.SystemSyncDownTaskId));
            //如果上传任务不为空，暂停上传任务
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
                PauseScheduledTask(TaskScheduler.SystemSyncTaskId);

            //如果下载任务不为空，暂停下载任务
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
                PauseScheduledTask(TaskScheduler.SystemSyncDownTaskId);


        }

        /// <summary>
        /// 恢复上下行任务
        /// </summary>
        public void ResumeSyncTask()
        {
            // Same logging as PauseSyncTask, so pause and resume traces can be matched by ID.
            GTrace.TraceI("[devScheduler][ResumeSyncTask]TaskScheduler.SystemSyncTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId) ? "" : TaskScheduler.SystemSyncTaskId));
            // Both IDs are read again from the shared properties on each call rather than cached
            // here.
            GTrace.TraceI("[devScheduler][ResumeSyncTask]TaskScheduler.SystemSyncDownTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId) ? "" : TaskScheduler.SystemSyncDownTaskId));
            // Checked separately: one direction may be set while the other is not, and only the
            // set one is resumed.
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
                ResumeScheduledTask(TaskScheduler.SystemSyncTaskId);

            // Resumed after the upload task; its result is ignored, as in the pause path.
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
                ResumeScheduledTask(TaskScheduler.SystemSyncDownTaskId);

       }

        /// <summary>
        /// 立刻启动上下行任务
        /// </summary>
        public void StartNowSyncTask()
        {
            // Same logging as the pause and resume helpers.
            GTrace.TraceI("[devScheduler][StartNowSyncTask]TaskScheduler.SystemSyncTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId) ? "" : TaskScheduler.SystemSyncTaskId));
            // Logs the download task ID before either start is issued.
            GTrace.TraceI("[devScheduler][StartNowSyncTask]TaskScheduler.SystemSyncDownTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId) ? "" : TaskScheduler.SystemSyncDownTaskId));
            // Each set ID is started independently; an empty one is skipped rather than passed on.
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
                StartNowScheduledTask(TaskScheduler.SystemSyncTaskId);

            // Download starts after upload, so the two are issued in that order.
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
                StartNowScheduledTask(TaskScheduler.SystemSyncDownTaskId);
        }

        /// <summary>
        /// 删除子任务
        /// </summary>
        /// <param name="TaskId">主任务</param>
        /// <param name="Index">子任务索引（0，1，2，3，5）</param>
        public void DeleteSubTask(string TaskId, int Index)
        {
            // Index selects which sub-task under TaskId is removed; the result of the deletion is
            // not returned.
            SubTaskMgr.DeleteSubTask(TaskId, Index);
        }
    } 

}
