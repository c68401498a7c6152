using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace PelleNex
{
    /*
     * One scheduled task at work, on its own thread: it takes its pending subtasks (SubtaskTable), marks them
     * processing and runs each through the handler of its name (SubTaskHandlers), removes it when done or marks it
     * failed with its reason, and tells TaskScheduler. The system sync task runs whenever it has pending subtasks and
     * retries its failed ones a while later; a backup or restore task has its run's subtasks queued by ClientBackupMgr
     * when the run is due. Nothing runs while the stored task is DISABLED (paused).
     */
    public class ScheduledTask
    {
        private const string SystemSyncCmdLine = "SystemSYNC";
        private const int BatchSize = 50;
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        // the tasks whose threads run, to be woken by a state change or start-now
        private static List<ScheduledTask> mRunningTasks = new List<ScheduledTask>();

        private WOSCheduledTask mTask;
        private SubtaskTable mSubTasks;
        private Thread mThread = null;
        private AutoResetEvent mWakeEvent = new AutoResetEvent(false);
        private volatile bool mEnd = false;
        private volatile bool mStartNow = false;
        private volatile bool mRunning = false;
        private DateTime mLastRunTime = DateTime.MinValue;
        private DateTime mNextRunTime = DateTime.MaxValue;
        private long mProcessedCount = 0;
        private long mSkipCount = 0;
        // the duplicates refused since the last run began; the next run counts them among its skipped ones
        private long mDupCount = 0;

        public ScheduledTask(WOSCheduledTask t)
        {
            mTask = t;
            mSubTasks = new SubtaskTable(t.TaskId);
            if (!IsSystemSync)
            {
                // a backup or restore task first runs at its start time
                DateTime start;
                if (DateTime.TryParse(t.StartTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out start))
                    mNextRunTime = start.ToLocalTime();
                else
                    mNextRunTime = DateTime.MinValue;
            }
        }

        public string TaskId { get { return mTask.TaskId; } }
        public string TaskDesc { get { return mTask.TaskDesc; } }

        public SyncTaskStatus TaskState
        {
            get
            {
                WOSCheduledTask wt = ScheduledTasks.GetTaskByTaskId(TaskId);
                if (wt != null && wt.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_DISABLED)
                    return SyncTaskStatus.SYNC_TASK_STATUS_DISABLED;
                if (mRunning)
                    return SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING;
                if (FailedCount > 0)
                    return SyncTaskStatus.SYNC_TASK_STATUS_REJECTED;
                return SyncTaskStatus.SYNC_TASK_STATUS_ALLOW;
            }
        }

        public DateTime LastRunTime { get { return mLastRunTime; } }
        public DateTime NextRunTime { get { return mNextRunTime; } }

        // the subtasks of the current (or last) run: done, skipped, failed and still to do
        public long TotalTaskCount
        {
            get
            {
                return mProcessedCount + SkipCount + FailedCount
                    + mSubTasks.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_ALLOW)
                    + mSubTasks.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING);
            }
        }

        public long ProcessedCount { get { return mProcessedCount; } }

        // the failed subtasks that wait for a retry
        public long FailedCount
        {
            get
            {
                return mSubTasks.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_REJECTED)
                    + mSubTasks.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_DEFERRED);
            }
        }

        // the subtasks of the current (or last) run that needed nothing done, and the duplicates not queued
        public long SkipCount { get { return mSkipCount + Interlocked.Read(ref mDupCount); } }

        private bool IsSystemSync
        {
            get { return string.Compare(mTask.TaskCmdLine, SystemSyncCmdLine, true) == 0; }
        }

        public void StartProcess()
        {
            lock (this)
            {
                if (mThread != null)
                    return;
                mEnd = false;
                // what was being run when the client stopped runs again
                mSubTasks.ResetProcessingTasks();
                mThread = new Thread(new ThreadStart(Worker));
                mThread.IsBackground = true;
                mThread.Name = "ScheduledTask " + TaskDesc;
                mThread.Start();
            }
            lock (mRunningTasks)
            {
                mRunningTasks.Add(this);
            }
            GTrace.TraceI("[ScheduledTask][start]" + TaskDesc + "," + TaskId);
        }

        public void StopProcess()
        {
            Thread t;
            lock (this)
            {
                t = mThread;
                mThread = null;
                mEnd = true;
            }
            lock (mRunningTasks)
            {
                mRunningTasks.Remove(this);
            }
            if (t == null)
                return;
            mWakeEvent.Set();
            // a subtask in the middle of a transfer is left processing and runs again at the next start
            if (!t.Join(30000))
                GTrace.TraceW("[ScheduledTask][stop]" + TaskDesc + ", still busy");
            GTrace.TraceI("[ScheduledTask][stop]" + TaskDesc + "," + TaskId);
        }

        public bool AddSubTask(string TaskName, bool CheckDup, string Para1, string Para2, string Para3, long Size)
        {
            try
            {
                if (CheckDup && mSubTasks.HasPendingTask(TaskName, Para1, Para2, Para3))
                {
                    GTrace.TraceI("[ScheduledTask][add][dup]" + TaskName + "," + Para1);
                    Interlocked.Increment(ref mDupCount);
                    return true;
                }
                SubTask st = new SubTask();
                st.TaskName = TaskName;
                st.Para1 = Para1;
                st.Para2 = Para2;
                st.Para3 = Para3;
                st.TotalSize = Size;
                st.CreateTime = DateTime.Now;
                return AddSyncTasks(new List<SubTask> { st });
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduledTask][add]" + TaskName + "," + Para1 + ", ex:" + ex.Message);
                return false;
            }
        }

        public bool AddSyncTasks(List<SubTask> Tasks)
        {
            try
            {
                mSubTasks.AddSubTasks(Tasks);
                GTrace.TraceI("[ScheduledTask][add]" + TaskDesc + "," + Tasks.Count);
                mWakeEvent.Set();
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduledTask][add]" + TaskDesc + "," + Tasks.Count + ", ex:" + ex.Message);
                return false;
            }
        }

        public bool Pause()
        {
            ScheduledTasks.SetTaskState(TaskId, SyncTaskStatus.SYNC_TASK_STATUS_DISABLED);
            mWakeEvent.Set();
            return true;
        }

        // runs again, the failed subtasks too
        public bool Resume()
        {
            ScheduledTasks.SetTaskState(TaskId, SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
            mSubTasks.SetTaskState(SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
            mWakeEvent.Set();
            return true;
        }

        // wakes every running task so that it reads its state again
        public static void OnScheduleTaskChanged()
        {
            lock (mRunningTasks)
            {
                foreach (ScheduledTask task in mRunningTasks)
                    task.mWakeEvent.Set();
            }
        }

        // the run of the task TaskId is due now
        internal static void StartNow(string TaskId)
        {
            lock (mRunningTasks)
            {
                foreach (ScheduledTask task in mRunningTasks)
                {
                    if (task.TaskId == TaskId)
                    {
                        task.mStartNow = true;
                        task.mWakeEvent.Set();
                    }
                }
            }
        }

        private void Worker()
        {
            // a worker left busy by a stop that timed out ends when it finds another one started in its place
            while (!mEnd && mThread == Thread.CurrentThread)
            {
                int waitMs = Timeout.Infinite;
                try
                {
                    WOSCheduledTask wt = ScheduledTasks.GetTaskByTaskId(TaskId);
                    if (wt == null)
                    {
                        GTrace.TraceW("[ScheduledTask][run]" + TaskDesc + "," + TaskId + ", the task is gone");
                        break;
                    }
                    mTask = wt;
                    if (wt.TaskState != (int)SyncTaskStatus.SYNC_TASK_STATUS_DISABLED)
                    {
                        bool startNow = mStartNow;
                        mStartNow = false;
                        if (IsSystemSync)
                        {
                            if (DateTime.Now >= mNextRunTime && mSubTasks.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_REJECTED) > 0)
                            {
                                GTrace.TraceI("[ScheduledTask][retry]" + TaskDesc);
                                mSubTasks.SetTaskState(SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
                            }
                        }
                        else if ((startNow || DateTime.Now >= mNextRunTime) && mSubTasks.GetTaskCountByState(SyncTaskStatus.SYNC_TASK_STATUS_ALLOW) == 0)
                        {
                            GTrace.TraceI("[ScheduledTask][due]" + TaskDesc + "," + TaskId);
                            mLastRunTime = DateTime.Now;
                            // should the call fail, the run is tried again a while later
                            mNextRunTime = DateTime.Now + RetryInterval;
                            mNextRunTime = ClientBackupMgr.OnScheduledRun(this, wt);
                        }

                        RunPendingTasks();

                        if (IsSystemSync)
                        {
                            if (FailedCount == 0)
                                mNextRunTime = DateTime.MaxValue;
                            else if (mNextRunTime == DateTime.MaxValue || mNextRunTime <= DateTime.Now)
                                mNextRunTime = DateTime.Now + RetryInterval;
                        }
                        if (mNextRunTime != DateTime.MaxValue)
                            waitMs = (int)Math.Min(Math.Max((mNextRunTime - DateTime.Now).TotalMilliseconds, 0), TimeSpan.FromHours(1).TotalMilliseconds);
                    }
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[ScheduledTask][run]" + TaskDesc + ", ex:" + ex.ToString());
                    waitMs = 60000;
                }
                mWakeEvent.WaitOne(waitMs);
            }
            lock (mRunningTasks)
            {
                if (mThread == Thread.CurrentThread)
                    mRunningTasks.Remove(this);
            }
            GTrace.TraceI("[ScheduledTask][exit]" + TaskDesc + "," + TaskId);
        }

        // whether the stored task is still there and not paused
        private bool CanRun()
        {
            WOSCheduledTask wt = ScheduledTasks.GetTaskByTaskId(TaskId);
            return !mEnd && mThread == Thread.CurrentThread && wt != null && wt.TaskState != (int)SyncTaskStatus.SYNC_TASK_STATUS_DISABLED;
        }

        private void RunPendingTasks()
        {
            bool started = false;
            try
            {
                while (true)
                {
                    List<SubTask> batch = mSubTasks.TakePendingTasks(BatchSize);
                    if (batch.Count == 0)
                        return;
                    if (!started)
                    {
                        started = true;
                        mRunning = true;
                        ScheduledTasks.SetRunState(TaskId, SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING);
                        mProcessedCount = 0;
                        mSkipCount = Interlocked.Exchange(ref mDupCount, 0);
                        if (IsSystemSync)
                            mLastRunTime = DateTime.Now;
                        GTrace.TraceI("[ScheduledTask][run]" + TaskDesc + ", begin");
                    }
                    for (int i = 0; i < batch.Count; i++)
                    {
                        if (!CanRun())
                        {
                            // paused, deleted or stopped: the rest waits
                            for (int j = i; j < batch.Count; j++)
                                mSubTasks.ReturnToPending(batch[j].Index);
                            GTrace.TraceI("[ScheduledTask][run]" + TaskDesc + ", paused with " + (batch.Count - i) + " taken");
                            return;
                        }
                        RunSubTask(batch[i]);
                    }
                }
            }
            finally
            {
                if (started)
                {
                    ScheduledTasks.SetRunState(TaskId, FailedCount > 0 ? SyncTaskStatus.SYNC_TASK_STATUS_REJECTED : SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
                    GTrace.TraceI("[ScheduledTask][run]" + TaskDesc + ", end, processed:" + mProcessedCount + ", skipped:" + mSkipCount);
                }
                mRunning = false;
            }
        }

        private void RunSubTask(SubTask st)
        {
            try
            {
                ScheduledSubTaskHandler handler = SubTaskHandlers.GetHandler(st.TaskName);
                if (handler == null)
                    SubTaskHandlers.Fail(st, "unknown task:" + st.TaskName);
                else
                    handler(st);
            }
            catch (Exception ex)
            {
                SubTaskHandlers.Fail(st, ex.Message);
            }

            if (st.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED)
            {
                GTrace.TraceE("[ScheduledTask][subtask][failed]" + st.Index + "," + st.TaskName + "," + st.Para1 + "," + st.Reason);
                mSubTasks.SetSubTaskFailed(st.Index, st.Reason);
                TaskScheduler.OnSubTaskFailed(TaskId, st);
                return;
            }

            if (st.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_CANCELLED)
            {
                GTrace.TraceW("[ScheduledTask][subtask][skipped]" + st.Index + "," + st.TaskName + "," + st.Para1 + "," + st.Reason);
                Interlocked.Increment(ref mSkipCount);
            }
            else
            {
                GTrace.TraceI("[ScheduledTask][subtask][done]" + st.Index + "," + st.TaskName + "," + st.Para1);
                st.TaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_COMPLETED;
                Interlocked.Increment(ref mProcessedCount);
            }
            mSubTasks.DeleteSubTask(st.Index);
            TaskScheduler.OnSubTaskCompleted(TaskId, st);
        }
    }
}
