/*
 * Keeps the running ScheduledTask objects in a static dictionary keyed by task id, guarded by
 * locking that dictionary, plus one reference to the task described as "System Sync Task".
 * Initialize registers the /tasks/status web handler and sets up the ScheduledTasks store;
 * StartTaskProcess must run next to load and start stored tasks and create the sync task, since
 * the sync commands at the end fail until it exists. Pause, resume, start and delete go through
 * the ScheduledTasks and SubTaskMgr stores, while status queries read stored rows and fill counts
 * from ClientOSEnv or else SubTaskMgr. Sub-task results are fanned out to subscribers.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Net;

using System.Runtime.Serialization.Json;

using Utilities;

namespace PelleNex
{
    public class TaskScheduler
    {
        /// <summary>
        /// Cached id of the stored task described as "System Sync Task". A null or empty result is
        /// not remembered, so while no such task exists every read of the property repeats the
        /// store lookup and its trace.
        /// </summary>
        private static string mSystemSyncTaskId = null;
        public static string SystemSyncTaskId
        {
            get 
            {
                if (String.IsNullOrEmpty(mSystemSyncTaskId))
                    mSystemSyncTaskId = GetTaskByDesc("System Sync Task");

                return mSystemSyncTaskId;
            }
        }

        /// <summary>
        /// Same lazy lookup for "System Sync Down Task"; callers treat an empty result as meaning
        /// there is no down task and skip it.
        /// </summary>
        private static string mSystemSyncDownTaskId = null;
        public static string SystemSyncDownTaskId
        {
            get 
            {
                if (String.IsNullOrEmpty(mSystemSyncDownTaskId))
                    mSystemSyncDownTaskId = GetTaskByDesc("System Sync Down Task");

                return mSystemSyncDownTaskId;
            }
        }

        /// <summary>
        /// Running tasks by TaskId. Every access locks this dictionary itself; StopTaskProcess
        /// empties it, and StartScheduledTask and RemoveScheduledTask add and drop single entries.
        /// </summary>
        static private Dictionary<string, ScheduledTask> mScheduledTasks = new Dictionary<string, ScheduledTask>();

        /// <summary>
        /// The handler is registered before the store is set up and stays registered whatever the
        /// store returns; UnInitialize removes both.
        /// </summary>
        public static bool Initialize()
        {
            LocalWebServer.AddRequestHandler("/tasks/status", new HttpRequestHandler(HandleTaskStatus));
            return ScheduledTasks.Initialize();
        }

        /// <summary>
        /// Same as Initialize() but passes InitSchema through to the store's setup.
        /// </summary>
        public static bool Initialize(bool InitSchema)
        {
            LocalWebServer.AddRequestHandler("/tasks/status", new HttpRequestHandler(HandleTaskStatus));
            return ScheduledTasks.Initialize(InitSchema);
        }

        public static void UnInitialize()
        {
            LocalWebServer.RemoveRequestHandler("/tasks/status");
            ScheduledTasks.UnInitialize();
        }


        /// <summary>
        /// Builds a plain-text report, one block per in-memory task, while holding the dictionary
        /// lock so the set cannot change mid-report; the empty case writes its message and returns
        /// from inside the lock. Any exception is traced and its text becomes the response body.
        /// </summary>
        static void HandleTaskStatus(HttpListenerContext context)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                lock(mScheduledTasks)
                {
                    if(mScheduledTasks.Values.Count == 0)
                    {
                        LocalWebServer.OutputToResponse(context, "text/log", "No scheduled task");
                        return;
                    }

                    foreach(ScheduledTask task in mScheduledTasks.Values)
                    {
                        sb.AppendLine("-------------------------" + task.TaskDesc + "---------------------------------------");

                        sb.AppendLine("Status: " + task.TaskState);
                        sb.AppendLine("LastRunTime: " + CommonUtilsShared.GetRelativeTimeString(task.LastRunTime));
                        sb.AppendLine("NextRunTime: " + CommonUtilsShared.GetRelativeFutureTimeString(task.NextRunTime));

                        sb.AppendLine("Total Task Count: " + task.TotalTaskCount);
                        sb.AppendLine("Processed Task Count: " + task.ProcessedCount);
                        sb.AppendLine("Failed Task Count: " + task.FailedCount);
                        sb.AppendLine("Skipped Task Count: " + task.SkipCount);
                    }
                }

                LocalWebServer.OutputToResponse(context, "text/log", sb.ToString());
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[HandleTaskStatus][ex]" + ex.ToString());

                LocalWebServer.OutputToResponse(context, "text/log", ex.ToString());
            }
            
        }

        public static bool StartTaskProcess()
        {
            // A new DevScheduler replaces ClientOSEnv's scheduler on every call, before any task
            // is loaded.
            ClientOSEnv.DeviceTaskScheduler = new DevScheduler();

            List<WOSCheduledTask> l_task = ScheduledTasks.GetScheduleTasks();

            if(l_task != null && l_task.Count > 0)
            {
                GTrace.TraceI("[TS]Load Task Count:" + l_task.Count);

                foreach(WOSCheduledTask wt in l_task)
                {
                    GTrace.TraceI("[TS]Load Task:" + wt.TaskDesc + "," + wt.TaskId);

                    // Deferred, completed and cancelled rows are not started. If the sync task's
                    // row is in one of these states it is skipped before mSyncTask is set, so a
                    // fresh sync task is created below.
                    if(wt.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_DEFERRED    ||
                       wt.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_COMPLETED   ||
                       wt.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_CANCELLED)
                       continue;

                    ScheduledTask task = new ScheduledTask(wt);
                    // The description match ignores case; when several rows match, the last one
                    // started wins.
                    if (string.Compare(task.TaskDesc, "System Sync Task", true) == 0)
                        mSyncTask = task;
                    try
                    {
                        // Add throws on a duplicate TaskId and the catch ignores it, so the
                        // dictionary keeps the first object while the second one is still started
                        // below.
                        lock (mScheduledTasks)
                        {
                            mScheduledTasks.Add(task.TaskId, task);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    task.StartProcess();
                }
            }
            else
            {
                // A null or empty list is only logged; execution continues, so the sync task is
                // still created.
                GTrace.TraceE("[TS]Failed to load scheduled tasks");
            }



            // mSyncTask is reset only by StopTaskProcess, so a second call without stopping keeps
            // the earlier sync task and creates none.
            if(mSyncTask == null)
            {
                WOSCheduledTask wt = new WOSCheduledTask();
                wt.TaskId   = Guid.NewGuid().ToString();
                wt.TaskName = "System Sync Task";
                wt.TaskDesc = "System Sync Task";
                wt.TaskState= (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW;
                wt.SubState = (int)SyncSubTaskStatus.SYNC_SUBTASK_STATUS_DESTINATION_OBJECT_NOT_SYNCED_PENDING;
                // The start time is stored in UTC in the universal sortable "u" format (yyyy-MM-dd
                // HH:mm:ssZ).
                wt.StartTime= DateTime.Now.ToUniversalTime().ToString("u");
                wt.TaskCmdLine = "SystemSYNC";

                GTrace.TraceW("[TS]Addsync sync task:" + wt.TaskId);
                // The row must be persisted before the in-memory task is built. On failure the
                // method returns false with mSyncTask still null, so the sync commands below keep
                // failing.
                if(!ScheduledTasks.AddScheduledTask(wt))
                {
                    GTrace.TraceE("[TS]failed to create sync task");
                    return false;
                }

                ScheduledTask task = new ScheduledTask(wt);
                mSyncTask = task;
                try
                {
                    lock (mScheduledTasks)
                    {
                        mScheduledTasks.Add(task.TaskId, task);
                    }
                }
                catch (Exception)
                {
                }
                task.StartProcess();
            }

            return true;
        }

        public static void StopTaskProcess()
        {
            try
            {
                List<ScheduledTask> tasks;
                // Values are copied and the dictionary is cleared under the lock, then each task
                // is stopped outside it, so StopProcess never runs while other callers wait on
                // mScheduledTasks.
                lock (mScheduledTasks)
                {
                    tasks = new List<ScheduledTask>(mScheduledTasks.Values);
                    mScheduledTasks.Clear();
                }
                foreach(ScheduledTask task in tasks)
                {
                    task.StopProcess();
                }

                // Reached only if no StopProcess threw; an exception skips the remaining stops and
                // leaves mSyncTask set.
                mSyncTask =  null;
            }
            catch(Exception)
            {
            }
        }

/********************************************************
 * Task Item Management
 */ 
        static private List<ITaskHandlerNotificationSubscriber> mTaskHandlerSubscribers = new List<ITaskHandlerNotificationSubscriber>();
       
        public static void SubscribeToTaskHandling(ITaskHandlerNotificationSubscriber ith)
        {
            // The subscriber list is guarded by locking itself. Adding the same subscriber twice
            // makes it receive each notification twice, and Remove drops one occurrence.
            lock(mTaskHandlerSubscribers)
            {
                mTaskHandlerSubscribers.Add(ith);
            }
        }

        public static void UnSubscribeToTaskHandling(ITaskHandlerNotificationSubscriber ith)
        {
            lock(mTaskHandlerSubscribers)
            {
                mTaskHandlerSubscribers.Remove(ith);
            }
        }

        public static void OnSubTaskCompleted(string TaskId, SubTask st)
        {
            // Subscribers are called in subscription order while the list lock is held, so
            // Subscribe and UnSubscribe on other threads wait until all callbacks return. A
            // subscriber's exception is swallowed and the rest are still notified.
            lock(mTaskHandlerSubscribers)
            {
            foreach(ITaskHandlerNotificationSubscriber ith in mTaskHandlerSubscribers)
            {
                try
                {
                    ith.OnSubTaskCompleted(TaskId, st);
                }
                catch(Exception)
                {}

            }
            }
        }

        public static void OnSubTaskFailed(string TaskId, SubTask st)
        {
            // Same fan-out as OnSubTaskCompleted, calling OnSubTaskFailed on each subscriber.
            lock(mTaskHandlerSubscribers)
            {
            foreach(ITaskHandlerNotificationSubscriber ith in mTaskHandlerSubscribers)
            {
                try
                {
                    ith.OnSubTaskFailed(TaskId, st);
                }
                catch(Exception)
                {}

            }   
            }
        }

        public static string GetTaskByDesc(string Desc)
        {
            // Returns the stored TaskId for a description, or null when the store has no match;
            // both outcomes go to the diagnostics trace.
            WOSCheduledTask wt = ScheduledTasks.GetTaskByDesc(Desc);
            if(wt == null)
            {
                Trace.WriteLine("[cshell][GetTaskByDesc]failed:" + Desc);
                return null;
            }

            Trace.WriteLine("[cshell][GetTaskByDesc]" + Desc + ", " + wt.TaskId);
            return wt.TaskId;
        }

        static public List<WOSCheduledTask> GetScheduleTasks()
        {
            // Null or empty results are returned as they are, so callers must handle null.
            List<WOSCheduledTask> l_scheduled = ScheduledTasks.GetScheduleTasks();
            if(l_scheduled == null || l_scheduled.Count == 0)
                return l_scheduled;

            List<WOSCheduledTask> l_ret = new List<WOSCheduledTask>();

            // Rows are the store's objects and are updated in place; completed rows are left out
            // of the returned list.
            foreach(WOSCheduledTask t in l_scheduled)
            {
                int iTotalSub = 0;
                int iRunningSub = 0;
                int iFailedSub = 0;
                int iPendingSub = 0;
                int iWaitVerifySub = 0;

                if(t.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_COMPLETED)
                    continue;

                l_ret.Add(t);

                // Counts from the live runtime win over SubTaskMgr. Here Pending is stored as the
                // total minus the runtime's fourth count, so a total of 10 with 3 gives Pending 7,
                // while the fallback below stores SubTaskMgr's pending count as is. The
                // wait-verify count is not kept.
                if(ClientOSEnv.GetRunningTaskInfo(t.TaskId, ref iTotalSub, ref iRunningSub, ref iFailedSub, ref iPendingSub, ref iWaitVerifySub))
                {
                    t.Total = iTotalSub;
                    t.Pending  = iTotalSub - iPendingSub;
                    t.Failed  =  iFailedSub;
                    t.Running = iRunningSub;
                    continue;
                }

                // Fallback when the runtime has no info for this task; its boolean result is
                // ignored.
                SubTaskMgr.GetTaskInfo(t.TaskId, ref iTotalSub, ref iRunningSub, ref iFailedSub, ref iPendingSub);
                t.Total = iTotalSub;
                t.Pending  = iPendingSub;
                t.Failed = iFailedSub;
                t.Running = iRunningSub;
            }

            return l_ret;
        }

        public static bool GetTaskStateEx(string TaskId, ref int TaskState, ref int SubTaskState, ref int Total, ref int Pending, ref int Running, ref int Failed, ref int WaitVerify)
        {
            int iPending = 0;
            try
            {
                // A null or empty id means the system sync task, looked up through the cached
                // property.
                if ((String.IsNullOrEmpty(TaskId)))
                {
                    TaskId = SystemSyncTaskId; //status from system sync task
                }

                WOSCheduledTask t = ScheduledTasks.GetTaskByTaskId(TaskId);
                if (t == null)
                {
                    return false;
                }
        
                // TaskState is copied from the row; SubTaskState is never written and returns
                // whatever the caller passed.
                TaskState = t.TaskState;

                // Completed tasks report zero Total, Running and Failed; Pending and WaitVerify
                // keep the caller's values.
                if(t.TaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_COMPLETED)
                {
                    Total = 0;
                    Running = 0;
                    Failed = 0;
                    return true;
                }



                // Same Pending rule as GetScheduleTasks: Total minus the runtime's pending figure,
                // so 12 and 4 give 8.
                if(ClientOSEnv.GetRunningTaskInfo(TaskId, ref Total, ref Running, ref Failed, ref iPending, ref WaitVerify))
                {
                    Pending = Total -  iPending;
                    return true;
                }
        
                // SubTaskMgr supplies no wait-verify count, so it is reported as 0 and the method
                // returns SubTaskMgr's result.
                WaitVerify = 0;
                return SubTaskMgr.GetTaskInfo(TaskId, ref Total, ref Running, ref Failed, ref Pending);
            }
            catch (Exception ex)
          {
                // Exceptions are traced and reported as false, and the ref values may already be
                // partly filled.
                Trace.WriteLine("[cshell][GetTaskStateEx]except:" + ex.Message);
            }
            
            return false;
        }



        /// <summary>
        /// Adds one task's figures to the O* totals instead of overwriting them, so callers can
        /// call it once per task and get a sum. It returns false, leaving the totals untouched,
        /// when GetTaskStateEx fails.
        /// </summary>
        public static bool GetSingleTaskStateEx(string TaskId, ref int OTaskState, ref int OTotal, ref int OProgress, ref int OECount,ref int OFailed)
        {
            int ETotal = 0;
            int EProgress = 0;
            int EFailed = 0;
            int EWaitVerify = 0;
            int ERunning = 0;
            int ETaskState = 0;
            int ESubTaskState = 0;
            int EPending = 0;
            Int64 ECompleteSize = 0;
            Int64 ESubTaskLen = 0;
            int  EECount = 0;
            int EByteProgress = 40960;
            int EScanCount = 0;
            int EFutureOpQueueLen = 0;
            int ESplitQueueLen = 0;
            int ESubmitingQueueLen = 0;
            int EAckQueueLen = 0;
        
            if(!GetTaskStateEx(TaskId, ref ETaskState, ref ESubTaskState, ref ETotal, ref EPending, ref ERunning, ref EFailed, ref EWaitVerify))
                return false;

            // For a running task whose queue info ClientOSEnv can supply, progress comes from the
            // submitting queue length, the total from the scan count and failures from the split
            // queue length.
            if (ETaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING &&
                ClientOSEnv.GetSTaskInfoEx1(TaskId, ref EScanCount, ref EFutureOpQueueLen, ref ESplitQueueLen, ref ESubmitingQueueLen, ref EAckQueueLen, ref ECompleteSize, ref ESubTaskLen,
                    ref EByteProgress))
            {
                EProgress = ESubmitingQueueLen;
                ETotal = EScanCount;
                EFailed = ESplitQueueLen;

                // A -1 from any source means no value and counts as 0.
                if(EProgress == -1)
                    EProgress = 0;

                if(ETotal == -1)
                    ETotal = 0;

                if(EFailed == -1 )
                    EFailed = 0;
                // Failures are capped at progress and then taken out of it: submitting 50 with
                // split 5 gives progress 45 and failed 5, while split 60 gives failed 50 and
                // progress 0.
                if(EFailed > EProgress)
                    EFailed = EProgress;
                EProgress -= EFailed;
            }
            else
            {
                if(ETotal == -1)
                   ETotal = 0;

                if(EWaitVerify == -1)
                    EWaitVerify = 0;

                if(EFailed == -1 )
                    EFailed = 0;
                if(EPending == -1)
                    EPending = 0;

                // Otherwise progress is what is neither waiting to verify nor pending, floored at
                // 0: total 20, wait-verify 3 and pending 7 give 10.
                EProgress = ETotal - EWaitVerify - EPending;
                if(EProgress < 0)
                    EProgress = 0;
            }

            // State merge across calls: PROCESSING from any task always wins. DISABLED or REJECTED
            // replace the running state only when it isn't PROCESSING, and the later call wins, so
            // REJECTED then DISABLED ends as DISABLED. Other states leave it unchanged.
            if (ETaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_DISABLED && OTaskState != (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING)
                OTaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_DISABLED;    

            if (ETaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED && OTaskState != (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING)
                OTaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED;

            if(ETaskState == (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING)
            {
                OTaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_PROCESSING;
            }

            OTotal = OTotal + ETotal;
            OProgress = OProgress + EProgress;
            OECount = OECount + EECount;
            OFailed = OFailed + EFailed;
            return true;
        }


        public static bool GetCombinedTaskStateEx(ref int TaskState, ref int Total, ref int Progress, ref int ECount, ref int Failed)
        {
            // Starts from ALLOW and zero totals, then adds the up task and, when one is stored,
            // the down task. The result is always true, so if both lookups fail the caller gets
            // ALLOW and zeros.
            TaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_ALLOW;

            Total = 0;
            Progress = 0;
            ECount = 0;
            Failed = 0;

            GetSingleTaskStateEx(SystemSyncTaskId, ref TaskState, ref Total, ref Progress, ref ECount, ref Failed);
            if (!String.IsNullOrEmpty(SystemSyncDownTaskId))
                GetSingleTaskStateEx(SystemSyncDownTaskId, ref TaskState, ref Total, ref Progress, ref ECount, ref Failed);



            return true;
        }

        public static void PauseSyncTask()
        {
            GTrace.TraceI("[TaskScheduler][PauseSyncTask]SystemSyncTaskId:" + (String.IsNullOrEmpty(SystemSyncTaskId) ? "" : SystemSyncTaskId));
            GTrace.TraceI("[TaskScheduler][PauseSyncTask]SystemSyncDownTaskId:" + (String.IsNullOrEmpty(SystemSyncDownTaskId) ? "" : SystemSyncDownTaskId));

            // Pauses by id through the store, unlike PauseSync, which acts on the in-memory
            // mSyncTask. A missing id is skipped, and the WOSRESULT of each call is ignored.
            if (!String.IsNullOrEmpty(SystemSyncTaskId))
                PauseScheduledTask(SystemSyncTaskId);

            if (!String.IsNullOrEmpty(SystemSyncDownTaskId))
                PauseScheduledTask(SystemSyncDownTaskId);
        }

        public static void ResumeSyncTask()
        {
            GTrace.TraceI("[TaskScheduler][ResumeSyncTask]SystemSyncTaskId:" + (String.IsNullOrEmpty(SystemSyncTaskId) ? "" : SystemSyncTaskId));
            GTrace.TraceI("[TaskScheduler][ResumeSyncTask]SystemSyncDownTaskId:" + (String.IsNullOrEmpty(SystemSyncDownTaskId) ? "" : SystemSyncDownTaskId));

            if (!String.IsNullOrEmpty(SystemSyncTaskId))
                ResumeScheduledTask(SystemSyncTaskId);

            if (!String.IsNullOrEmpty(SystemSyncDownTaskId))
                ResumeScheduledTask(SystemSyncDownTaskId);
        }

        public static WOSRESULT PauseScheduledTask(string TaskId)
        {
            try
            {
                // Only the stored state changes here, and ClientOSEnv is then told that the
                // schedule changed. Exceptions come back inside the WOSRESULT instead of being
                // thrown.
                ScheduledTasks.SetTaskState(TaskId, SyncTaskStatus.SYNC_TASK_STATUS_DISABLED);
                ClientOSEnv.OnScheduleTaskChanged();
                return new WOSRESULT(WOSRESULT.WR_CODE_SUCCESS);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[TaskScheduler][PauseScheduledTask]:Exception:" + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        public static WOSRESULT ResumeScheduledTask(string TaskId)
        {
            try
            {
                ScheduledTasks.SetTaskState(TaskId, SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
                // Unlike pause, resume also sets the task's state in SubTaskMgr before notifying
                // ClientOSEnv.
                SubTaskMgr.SetTaskState(TaskId, SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
                ClientOSEnv.OnScheduleTaskChanged();
                return new WOSRESULT(WOSRESULT.WR_CODE_SUCCESS);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[TaskScheduler][ResumeScheduledTask]:Exception:" + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        public static WOSRESULT StartNowScheduledTask(string TaskId)
        {
            try
            {
                // The sub-task state is set to ALLOW before the store starts the task; unlike
                // pause and resume, ClientOSEnv is not notified here.
                SubTaskMgr.SetTaskStateEx(TaskId, SyncTaskStatus.SYNC_TASK_STATUS_ALLOW);
                ScheduledTasks.StartTaskNow(TaskId);

                return new WOSRESULT(WOSRESULT.WR_CODE_SUCCESS);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[TaskScheduler][StartNowScheduledTask]:Exception:" + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        public static WOSRESULT DeleteScheduledTask(string TaskId)
        {
            try
            {
                // Pauses first and ignores that result. SubTaskMgr is closed only when the store
                // reports the row deleted, yet success is returned either way. The in-memory entry
                // is left for RemoveScheduledTask.
                PauseScheduledTask(TaskId);
                if (ScheduledTasks.DeleteTask(TaskId))
                {
                    SubTaskMgr.Close(TaskId);
                }
                return new WOSRESULT(WOSRESULT.WR_CODE_SUCCESS);
            }
            catch (Exception ex)
            {
                return new WOSRESULT(ex);
            }
        }

        // starts the running task of a scheduled task just added (a backup set, a restore task)
        public static void StartScheduledTask(WOSCheduledTask wt)
        {
            // The indexer replaces any entry with the same TaskId, unlike the Add in
            // StartTaskProcess, and the replaced object is not stopped here.
            ScheduledTask task = new ScheduledTask(wt);
            lock (mScheduledTasks)
            {
                mScheduledTasks[task.TaskId] = task;
            }
            task.StartProcess();
        }

        // forgets the running task of a deleted scheduled task (its thread ends when it finds its row gone)
        public static void RemoveScheduledTask(string TaskId)
        {
            lock (mScheduledTasks)
            {
                // A null id becomes an empty key because Dictionary.Remove throws on a null key;
                // the removed task is not stopped here.
                mScheduledTasks.Remove(TaskId ?? "");
            }
        }

/***************************************************
 * Task Commands
 */
        private static ScheduledTask mSyncTask = null;

        public static bool AddSyncTask(string TaskName, bool checkdup, string Para1, string Para2 = "", string Para3 = "", Int64 Size = 0)
        {
            // mSyncTask is set by StartTaskProcess and cleared by StopTaskProcess, and until it is
            // set every sync command returns false or null. Arguments are passed to the sync task
            // as given.
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][AddSyncTasks]mSyncTask does not exist");
                return false;
            }

            GTrace.TraceI("[Task][addSync]" + TaskName + ", " + Para1 + ", " + Para2 + ", " + Size + ", " + checkdup.ToString());
            return mSyncTask.AddSubTask(TaskName, checkdup, Para1, Para2, Para3, Size);
        }

        public static bool AddSyncTasks(List<SubTask> tasks)
        {
            // Fails both when there is no sync task and when the list is null or empty, logging
            // each case at a different level.
            if (mSyncTask == null)
            {
                GTrace.TraceE("[Task][AddSyncTasks]" + (tasks == null ? 0 : tasks.Count) + ", sync task not exists");
                
                return false;
            }

            if (tasks == null || tasks.Count == 0)
            {
                GTrace.TraceW("[Task][AddSyncTasks]empty tasks list");
                return false;
            }

            return mSyncTask.AddSyncTasks(tasks);
        }

        public static TaskInfo GetSyncTaskInfo()
        {
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][GetSyncTaskInfo]Sync task does not exist");
                return null;
            }

            // Copies the sync task's state and counters into a detached TaskInfo, so later changes
            // to the task are not reflected in it.
            TaskInfo ti = new TaskInfo();
            ti.TaskState = mSyncTask.TaskState;
            ti.LastRunTime = mSyncTask.LastRunTime;
            ti.NextRunTime = mSyncTask.NextRunTime;
            ti.TotalTaskCount = mSyncTask.TotalTaskCount;
            ti.FailedCount = mSyncTask.FailedCount;
            ti.ProcessedCount = mSyncTask.ProcessedCount;
            return ti;
        }

        public static bool PauseSync()
        {
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][PauseSync]Sync task does not exist");
                return false;
            }

            // Acts on the in-memory sync task object, while PauseSyncTask changes the stored task
            // state by id.
            return mSyncTask.Pause();
        }

        public static bool ResumeSync()
        {
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][ResumeSync]Sync task does not exist");
                return false;
            }

            // Counterpart of PauseSync, resuming the in-memory sync task object.
            return mSyncTask.Resume();
        }
    }
}
