using System;

namespace PelleNex
{
    public enum SyncTaskStatus
    {
        SYNC_TASK_STATUS_ALLOW = 0,
        SYNC_TASK_STATUS_PROCESSING = 1,
        SYNC_TASK_STATUS_REJECTED = 2,
        SYNC_TASK_STATUS_DEFERRED = 3,
        SYNC_TASK_STATUS_DISABLED = 4,
        SYNC_TASK_STATUS_COMPLETED = 5,
        SYNC_TASK_STATUS_CANCELLED = 6,
        Paused = 7,
    }

    public enum SyncSubTaskStatus
    {
        SYNC_SUBTASK_STATUS_DESTINATION_OBJECT_NOT_SYNCED_PENDING = 0,
    }

    public enum FileSyncState
    {
        SS_Initialized = 0,
    }

    public static class TaskState
    {
        public const int Pending = 0;
    }
}
