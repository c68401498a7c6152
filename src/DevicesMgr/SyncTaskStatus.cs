using System;

namespace PelleNex
{
    /*
     * The states of a scheduled task and of its subtasks. A new subtask is ALLOW (pending), the one being run
     * PROCESSING, a failed one REJECTED; a paused task is DISABLED, which the UI calls Paused.
     */
    public enum SyncTaskStatus
    {
        SYNC_TASK_STATUS_ALLOW = 0,
        SYNC_TASK_STATUS_PROCESSING = 1,
        SYNC_TASK_STATUS_REJECTED = 2,
        SYNC_TASK_STATUS_DEFERRED = 3,
        SYNC_TASK_STATUS_DISABLED = 4,
        SYNC_TASK_STATUS_COMPLETED = 5,
        SYNC_TASK_STATUS_CANCELLED = 6,
        // the paused task: what PauseScheduledTask stores and what sys_info reads as "Paused"
        Paused = SYNC_TASK_STATUS_DISABLED,
    }

    public enum SyncSubTaskStatus
    {
        SYNC_SUBTASK_STATUS_DESTINATION_OBJECT_NOT_SYNCED_PENDING = 0,
    }

    // the state a new subtask is queued with (= SYNC_TASK_STATUS_ALLOW)
    public enum FileSyncState
    {
        SS_Initialized = 0,
    }

    public static class TaskState
    {
        public const int Pending = (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW;
    }
}
