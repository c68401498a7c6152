/*
 * Snapshot of a sync task's state and counters, filled by TaskScheduler.GetSyncTaskInfo. Its
 * read-only properties derive a percentage, an icon character reference and display text from the
 * stored values, and the text formats times through CommonUtilsShared's relative time helpers.
 */
using Utilities;

namespace PelleNex
{
    public class TaskInfo
    {
        public SyncTaskStatus TaskState { get; set; }
        public System.DateTime LastRunTime { get; set; }
        public System.DateTime NextRunTime { get; set; }
        public long TotalTaskCount { get; set; }
        public long FailedCount { get; set; }
        public long ProcessedCount { get; set; }

        /// <summary>
        /// Integer percent using truncating division, multiplying first so small ratios survive: 7
        /// processed of 9 gives 700 / 9 = 77. A zero total returns 0 instead of dividing by zero.
        /// </summary>
        public long ProcessedPercent
        {
            get
            {
                if (TotalTaskCount == 0)
                    return 0;
                else
                    return (ProcessedCount * 100 / TotalTaskCount);
            }
        }

        /// <summary>
        /// Returns an HTML numeric character reference chosen per state; any state other than the
        /// three tested falls to the last one.
        /// </summary>
        public string TaskStatusIcon
        {
            get
            {
                if (TaskState == SyncTaskStatus.SYNC_TASK_STATUS_DISABLED)
                    return "&#x155;";
                else if (TaskState == SyncTaskStatus.SYNC_TASK_STATUS_REJECTED)
                    return "&#x154;";
                else if (TaskState == SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING)
                    return "&#x153;";
                else
                    return "&#x156;";
            }
        }

        public string TaskStatusDesc
        {
            get
            {
                if (TaskState == SyncTaskStatus.SYNC_TASK_STATUS_DISABLED)
                    return "Paused";
                else if (TaskState == SyncTaskStatus.SYNC_TASK_STATUS_REJECTED)
                    return "Failed, Last Run Time: " + CommonUtilsShared.GetRelativeTimeString(LastRunTime) + ", Next Run Time: " + CommonUtilsShared.GetRelativeFutureTimeString(NextRunTime);
                else if (TaskState == SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING)
                    return "Running";
                else
                    return "Last Run Time: " + CommonUtilsShared.GetRelativeTimeString(LastRunTime) + ", Next Run Time: " + CommonUtilsShared.GetRelativeFutureTimeString(NextRunTime);
            }
        }

        public string TaskProcessedDesc
        {
            get
            {
                // Empty only for an allowed task with no work; any other state shows the counters
                // even when all of them are zero.
                if (TaskState == SyncTaskStatus.SYNC_TASK_STATUS_ALLOW && TotalTaskCount == 0)
                    return "";
                else
                    return "Total: " + TotalTaskCount + "  Processed: " + ProcessedCount + "    Failed: " + FailedCount;
            }
        }
    }
}
