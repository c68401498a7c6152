/*
 * Buffers file-sync sub-tasks and hands them to TaskScheduler in batches, merging repeated tasks
 * for the same path while they wait. One instance lives in a static field: Start creates it along
 * with its monitor thread, and Stop signals that thread, waits for it and clears the field. The
 * static AddSyncTask drops tasks when no instance exists. PUT, DELETEFILE and DOWNLOAD tasks are
 * held and deduplicated, while any other kind flushes the queue at once together with itself. The
 * monitor flushes a queue that has stayed quiet past the sync interval.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Utilities;
using System.Linq;

namespace PelleNex
{
    public class SyncTaskMgr
    {
        #region for singleton
        static SyncTaskMgr mTaskMgr = null;
        /// <summary>
        /// Wraps the arguments in a new Pending SubTask stamped with the current time; returns
        /// false without queuing when Start has not run or Stop has cleared the instance.
        /// </summary>
        public static bool AddSyncTask(string TaskName, string Para1, string Para2 = "", string Para3 = "", long Size = 0)
        {
            if (mTaskMgr == null)
                return false;

            SubTask st = new SubTask();
            st.TaskName = TaskName;
            st.Para1 = Para1;
            st.Para2 = Para2;
            st.Para3 = Para3;
            st.TotalSize = Size;
            st.CreateTime = DateTime.Now;
            st.TaskState = TaskState.Pending;
            st.Reason = "";


            return mTaskMgr.AddSyncTask(st);
        }

        public static bool Start()
        {
            mTaskMgr = new SyncTaskMgr();

            return true;
        }
        public static void Stop()
        {
            if (mTaskMgr == null)
                return;
            mTaskMgr.StopMonitor();
            mTaskMgr = null;
        }
        #endregion
        /// <summary>
        /// Guards mPendingTasks and mLastTaksTime, which the adding threads and the monitor thread
        /// both read and replace.
        /// </summary>
        protected object mLock = new object ();
        List<SubTask> mPendingTasks = new List<SubTask>();

        Thread mMonitorThread = null;
        /// <summary>
        /// Creation time of the last task accepted, used to judge when the queue has gone quiet.
        /// </summary>
        DateTime mLastTaksTime = DateTime.Now;
        /// <summary>
        /// A queue untouched for longer than this many seconds is flushed, either by the monitor or
        /// by the next buffered add.
        /// </summary>
        double mSyncIntervalSeconds = 10;
        /// <summary>
        /// Milliseconds the monitor waits between checks. A task added 6 s after a check is 9 s old
        /// at the next one, so it is flushed one check later, 24 s after it arrived.
        /// </summary>
        int mMonitorInterval = 15 * 1000;
        /// <summary>
        /// Manual-reset, so once StopMonitor sets it the wait returns at once.
        /// </summary>
        EventWaitHandle mWaitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        bool mEnd = false;

        public SyncTaskMgr()
        {
            // The thread starts in the constructor, so creating an instance is enough to begin
            // periodic flushing.
            ThreadStart threadWorker = new ThreadStart(MonitorWorker);
            mMonitorThread = new Thread(threadWorker);
            mMonitorThread.Start();
        }
        public void MonitorWorker()
        {
            while (!mEnd)
            {
                try
                {
                    // A signalled wait means StopMonitor was called: what is queued is flushed and
                    // the thread ends. A timeout falls through to the periodic check.
                    if (mWaitEvent.WaitOne(mMonitorInterval))
                    {
                        GTrace.TraceW("[Task][Mgr]exit with notification");
                        // what still waits for the interval goes to the sync task
                        lock (mLock)
                        {
                            if (mPendingTasks.Count != 0)
                                TaskScheduler.AddSyncTasks(mPendingTasks);
                            mPendingTasks = new List<SubTask>();
                        }
                        return;
                    }

                    List<SubTask> pendings = null;
                    lock (mLock)
                    {
                        // The continue leaves the lock block, so an empty queue just waits for the
                        // next interval.
                        if (mPendingTasks.Count == 0)
                            continue;

                        // The list is swapped for a fresh one under the lock, so adders keep
                        // working while the old batch is handed over outside the lock.
                        if ((DateTime.Now - mLastTaksTime).TotalSeconds > mSyncIntervalSeconds)
                        {
                            pendings = mPendingTasks;
                            mPendingTasks = new List<SubTask>();
                        }
                    }//lock

                    if(pendings!=null)
                    {
                        //can be long time , better to do without lock
                        TaskScheduler.AddSyncTasks(pendings);
                        pendings = null;
                    }


                }
                catch (Exception Ex)
                {
                    // Exceptions are logged and the loop carries on, so one failed hand-over does
                    // not stop the monitor.
                    GTrace.TraceE("[Task][Mgr]exit with ex:"+Ex.ToString ());
                }
            }
        }

        /// <summary>
        /// Runs entirely under mLock, so every hand-over to TaskScheduler from here happens while
        /// the lock is held.
        /// </summary>
        public bool AddSyncTask(SubTask st)
        {
            lock (mLock)
            {
                //actively check deduplicate
                //if first event, push all events previously
                if (string.Compare(st.TaskName, "MKDIR", true) == 0)
                {
                    GTrace.TraceI("[Task][Mgr][add][initmkdir]" + st.TaskName + "," + st.Para1);

                    if (mPendingTasks.Count != 0)
                        TaskScheduler.AddSyncTasks(mPendingTasks);
                    mPendingTasks = new List<SubTask>();
                    mLastTaksTime = st.CreateTime;
                    mPendingTasks.Add(st);

                    return true;
                }
                //actively check move dir
                //if mkdir tasks is last, push
                else if (string.Compare(st.TaskName, "MOVEFOLDER", true) == 0)
                {

                    // Example: with the queue [MKDIR "/a/New"], a move whose Para2 is "/a/New" and
                    // Para1 is "/a/Docs" rewrites that MKDIR to Para1 "/a/Docs" and to the move's
                    // Para3, and only that MKDIR is sent. Otherwise the move is appended and the
                    // whole queue is flushed.
                    if (mPendingTasks.Count == 1 &&
                        string.Compare(mPendingTasks[0].TaskName, "MKDIR", true) == 0 &&
                        string.Compare(mPendingTasks[0].Para1, st.Para2, true) == 0)
                    {
                        mPendingTasks[0].Para1 = st.Para1;
                        mPendingTasks[0].Para2 = st.Para3;

                        GTrace.TraceI("[Task][Mgr][add][finalmkdir]" + mPendingTasks[0].TaskName + "," + mPendingTasks[0].Para1);
                    }
                    else
                    {
                        GTrace.TraceI("[Task][Mgr][add][standaline][move]" + st.TaskName + "," + st.Para2 + "====>" + st.Para1);

                        mPendingTasks.Add(st);
                    }

                    if (mPendingTasks.Count != 0)
                        TaskScheduler.AddSyncTasks(mPendingTasks);
                    mPendingTasks = new List<SubTask>();
                    mLastTaksTime = st.CreateTime;

                    return true;
                }

                // Every other kind is sent at once, after everything queued before it; the list is
                // replaced rather than cleared, so later adds never touch the batch just handed
                // over.
                if (string.Compare(st.TaskName, "PUT", true) != 0 && 
                    string.Compare(st.TaskName, "DELETEFILE", true) != 0 &&
                    string.Compare(st.TaskName, "DOWNLOAD", true) != 0)
                {
                    GTrace.TraceI("[Task][Mgr][add][standalone]" + st.TaskName + "," + st.Para1);

                    mPendingTasks.Add(st);
                    mLastTaksTime = st.CreateTime;

                    TaskScheduler.AddSyncTasks(mPendingTasks);
                    mPendingTasks = new List<SubTask>();

                    return true;
                }

                //actively dedup
                if (mPendingTasks.Count == 0)//for new
                {
                    GTrace.TraceI("[Task][Mgr][add][emptyq]" + st.TaskName + "," + st.Para1);

                    mPendingTasks.Add(st);
                    mLastTaksTime = st.CreateTime;
                    return true;
                }


                // Past the sync interval, the old batch is sent unchanged and the new task starts
                // a fresh one. Otherwise the task is merged through AddSyncTaskAndCheckDup.
                TimeSpan ts = DateTime.Now - mLastTaksTime;
                if (ts.TotalSeconds > mSyncIntervalSeconds)//for previous tasks are stalled
                {
                    GTrace.TraceI("[Task][Mgr][add][staleq]" + st.TaskName + "," + st.Para1);

                    //send trigger push
                    TaskScheduler.AddSyncTasks(mPendingTasks);

                    mPendingTasks = new List<SubTask>();
                    mPendingTasks.Add(st);
                    mLastTaksTime = st.CreateTime;
                }
                else
                {
                    AddSyncTaskAndCheckDup (st);
                }
            }//lock

            return true;
        }

        /// <summary>
        /// Must be called with mLock held. A single pass over the queue drops pending tasks of a
        /// related kind that target the same Para1, compared without case. Related kinds are PUT or
        /// DELETEFILE for either of those, and DOWNLOAD for DOWNLOAD. Related tasks for other paths
        /// that come before the first match are removed and sent to TaskScheduler. Those after the
        /// first match, and tasks of unrelated kinds, stay. The new task is then appended.
        /// </summary>
        bool AddSyncTaskAndCheckDup(SubTask st)
        {
            List<SubTask> pushedtask = new List<SubTask>();
            bool dup = false;
            List<SubTask> dupe = new List<SubTask>();

            GTrace.TraceI("[Task][Mgr][checkdup]" + st.TaskName + "," + st.Para1);

            // Example: queue [PUT /a, PUT /b, PUT /c] plus a new PUT /b sends [PUT /a], drops the
            // old PUT /b and leaves [PUT /c, PUT /b].
            for (int index = 0; index < mPendingTasks.Count; index++)
            {
                SubTask ost = mPendingTasks[index];

                if (string.Compare(st.TaskName, "PUT", true) == 0)
                {
                    if (string.Compare(ost.TaskName, "PUT", true) == 0)
                    {
                        //only dup put can be removed
                        if (string.Compare(st.Para1, ost.Para1, true) == 0)
                        {
                            GTrace.TraceI("[Task][Mgr][dup][put]" + st.Para1);

                            dup = true;
                            dupe.Add(ost);
                        }
                        else
                        {
                            if (!dup)
                            {
                                GTrace.TraceI("[Task][Mgr][add][nondupput]" + st.Para1);

                                pushedtask.Add(ost);
                            }
                        }
                    }
                    else if (string.Compare(ost.TaskName, "DELETEFILE", true) == 0)
                    {
                        //dup delete can be removed and do current put
                        if (string.Compare(st.Para1, ost.Para1, true) == 0)
                        {
                            GTrace.TraceI("[Task][Mgr][dup][delete]" + st.Para1);

                            dup = true;
                            dupe.Add(ost);
                        }
                        else
                        {
                            if (!dup)
                            {
                                GTrace.TraceI("[Task][Mgr][add][nondupdel]" + st.Para1);

                                pushedtask.Add(ost);
                            }
                        }
                    }

                }
                else if (string.Compare(st.TaskName, "DELETEFILE", true) == 0)
                {
                    // For a new DELETEFILE, a pending PUT on the same path only marks the match;
                    // that PUT stays queued ahead of the delete.
                    if (string.Compare(ost.TaskName, "PUT", true) == 0)
                    {
                        if (string.Compare(st.Para1, ost.Para1, true) == 0)
                        {
                            GTrace.TraceI("[Task][Mgr][dup][put]" + st.Para1);

                            dup = true;
                        }
                        else
                        {
                            if (!dup)
                            {
                                GTrace.TraceI("[Task][Mgr][add][nondupput]" + st.Para1);

                                pushedtask.Add(ost);
                            }
                        }
                    }
                    else if (string.Compare(ost.TaskName, "DELETEFILE", true) == 0)
                    {
                        if (string.Compare(st.Para1, ost.Para1, true) == 0)
                        {
                            GTrace.TraceI("[Task][Mgr][dup][delete]" + st.Para1);

                            dup = true;
                            dupe.Add(ost);
                        }
                        else
                        {
                            if (!dup)
                            {
                                GTrace.TraceI("[Task][Mgr][add][nondupdel]" + st.Para1);

                                pushedtask.Add(ost);
                            }
                        }
                    }
                }
                else if (string.Compare(st.TaskName, "DOWNLOAD", true) == 0)
                {
                    if (string.Compare(ost.TaskName, "DOWNLOAD", true) == 0)
                    {
                        //only the same get can be removed
                        if (string.Compare(st.Para1, ost.Para1, true) == 0 && string.Compare(st.Para2, ost.Para2, true) == 0)
                        {
                            GTrace.TraceI("[Task][Mgr][dup][get]" + st.Para1);

                            dupe.Add(ost);
                            dup = true;
                        }
                        else
                        {
                            if (!dup)
                            {
                                GTrace.TraceI("[Task][Mgr][add][nondupget]" + st.Para1);

                                pushedtask.Add(ost);
                            }
                        }
                    }
                }

            }//for

            foreach (SubTask dt in dupe)
            {
                mPendingTasks.Remove(dt);
            }
            foreach (SubTask pt in pushedtask)
            {
                mPendingTasks.Remove(pt);

            }

            mPendingTasks.Add(st);
            mLastTaksTime = st.CreateTime;

           TaskScheduler.AddSyncTasks(pushedtask);

            return true;
        }

        //might deadlock, don't block appserver
        public void StopMonitor()
        {
            // Join waits until the monitor thread returns, which after a signalled wait includes
            // handing the remaining queue to TaskScheduler.
            mEnd = true;
            if (mMonitorThread != null)
            {
                mWaitEvent.Set();
                mMonitorThread.Join();
                mMonitorThread = null;
            }
            GTrace.TraceI("[Task][Mgr] stopped");
        }
    }
}
