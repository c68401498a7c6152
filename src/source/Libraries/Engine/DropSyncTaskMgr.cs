/*
 * Collects sync subtasks into a pending batch and passes whole batches to
 * TaskScheduler.AddSyncTasks. A batch goes out when a new task arrives after more than 10 seconds
 * of quiet, when the monitor thread started by the constructor finds the newest task older than 10
 * seconds or more than 20 tasks queued, or on Flush. StopMonitor wakes that thread, which then
 * exits. The static AddSyncTask builds the subtask and forwards it to the shared mTaskMgr,
 * returning false when that is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;

using user;

namespace PelleNex
{
    public class DropSyncTaskMgr
    {
        private static SyncTaskMgr mTaskMgr = null;

        protected object mLock = new object();
        private List<SubTask> mPendingTasks = new List<SubTask>();
        private Thread mMonitorThread = null;

        /// <summary>
        /// Creation time of the most recently added task, not of the last dispatch; Flush resets it
        /// to now.
        /// </summary>
        private DateTime mLastTaksTime = DateTime.Now;
        
        private double mSyncIntervalSeconds = 10;
        /// <summary>
        /// Milliseconds the monitor waits between checks; 15000 is 15 seconds.
        /// </summary>
        private int mMonitorInterval = 15000;
        private int mMaxQueueCount = 20;

        /// <summary>
        /// Manual reset: once StopMonitor sets it, every later wait returns true at once.
        /// </summary>
        EventWaitHandle mWaitEvent = new EventWaitHandle(false,
            EventResetMode.ManualReset, null);

        bool mEnd = false;

        public DropSyncTaskMgr()
        {

            ThreadStart threadStart =
                new ThreadStart(this.MonitorWorker);

            mMonitorThread = new Thread(threadStart);
            mMonitorThread.Start();

        }

        /// <summary>
        /// Example: if the newest task was added 8 s before a wake, 8 is not above 10, so the batch
        /// waits for the next wake, while 21 queued tasks would go at once regardless of age. The
        /// batch is taken under mLock but dispatched after the lock is released; continue inside
        /// the lock skips to the next wait. Exceptions are logged and the loop carries on.
        /// </summary>
        public void MonitorWorker()
        {

            while (!mEnd)
            {

                //load all the possible pending task

                try
                {

                    //wait here
                    if (mWaitEvent.WaitOne(mMonitorInterval))
                    {

                        GTrace.TraceW("[DropTask][Mgr]exit with notification");

                        Flush(); //what still waits goes to the sync task
                        return; //exit

                    }

                    List<SubTask> temp = null;

                    lock (mLock)
                    {
                        if (mPendingTasks.Count == 0)
                        {
                            //go to next round
                            continue;
                        }

                        //we have some, check interval
                        if ((DateTime.Now - mLastTaksTime).TotalSeconds >  mSyncIntervalSeconds
                            || mPendingTasks.Count > mMaxQueueCount)
                        {
                            temp = mPendingTasks;

                            mPendingTasks = new List<SubTask>();

                        }


                    }//lock

                    //we are done
                    if (temp != null)
                    {
                        TaskScheduler.AddSyncTasks(temp);
                        temp = null;
                    }

                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[DropTask][Mgr]exit with ex:" + ex.ToString());

                }

            }

        }

        /// <summary>
        /// If the queue holds tasks and the newest is older than mSyncIntervalSeconds, that batch
        /// is dispatched first, still under mLock, and st starts a fresh one; otherwise st is
        /// appended. Either way mLastTaksTime becomes st.CreateTime.
        /// </summary>
        public bool AddSyncTask(SubTask st)
        {
            lock (mLock)
            {

                TimeSpan ts = DateTime.Now - mLastTaksTime;

                if (mPendingTasks.Count != 0 && ts.TotalSeconds > mSyncIntervalSeconds)
                {

                    GTrace.TraceI("[DropTask][Mgr][add][staleq]" + st.TaskName + "," + st.Para1);

                    //time to fire it and 
                    TaskScheduler.AddSyncTasks(mPendingTasks);

                    mPendingTasks = new List<SubTask>();
                    mPendingTasks.Add(st);

                    mLastTaksTime = st.CreateTime;

                   

                }
                else
                {

                    GTrace.TraceI("[DropTask][Mgr][add][emptyq]" + st.TaskName + "," + st.Para1);

                    //just add it, using create time
                    mPendingTasks.Add(st);

                    mLastTaksTime = st.CreateTime;

                }


            }

            return true;

        }

        /// <summary>
        /// Swaps the queue out under mLock and dispatches outside it; an empty queue returns
        /// without resetting mLastTaksTime.
        /// </summary>
        public void Flush()
        {
            List<SubTask> temp = null;

            lock (mLock)
            {
                if (mPendingTasks.Count == 0)
                    return;

                temp = mPendingTasks;

                mPendingTasks = new List<SubTask>();

                mLastTaksTime = DateTime.Now;

            }

            if (temp != null && temp.Count > 0)
            {

                TaskScheduler.AddSyncTasks(temp);
            }

        }

        /// <summary>
        /// Sets mEnd and the event, then Join waits for the worker to return; a worker that reaches
        /// its wait sees the event and flushes before exiting.
        /// </summary>
        public void StopMonitor()
        {

            mEnd = true;

            if (mMonitorThread != null)
            {
                mWaitEvent.Set();

                mMonitorThread.Join();

                mMonitorThread = null;

            }

            GTrace.TraceI("[DropTask][Mgr] stopped");

        }

        /// <summary>
        /// Stamps CreateTime with the current time, which AddSyncTask then takes as mLastTaksTime;
        /// the state starts as SS_Initialized with an empty Reason.
        /// </summary>
        public static bool AddSyncTask(string TaskName, string Para1,
            string Para2 = "",string Para3="" , long Size = 0)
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

            st.TaskState = (int)FileSyncState.SS_Initialized; 

            st.Reason = "";

            return mTaskMgr.AddSyncTask(st);


        }

    }
}
