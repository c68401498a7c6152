using System;
using System.Collections.Generic;
using System.Threading;

namespace PelleNex
{
    // a piece of work that AsynTaskPool runs on one of its threads
    public interface AsyncWorkItem
    {
        void DoWork();
    }

    /*
     * A fixed number of background worker threads over one queue of AsyncWorkItem, run in the order they are added.
     */
    public class AsynTaskPool
    {
        private Queue<AsyncWorkItem> mQueue = new Queue<AsyncWorkItem>();

        public AsynTaskPool(int Workers)
        {
            for (int i = 0; i < Workers; i++)
            {
                Thread t = new Thread(new ThreadStart(Worker));
                t.IsBackground = true;
                t.Name = "AsynTaskPool" + i;
                t.Start();
            }
        }

        public void AddTaskItem(AsyncWorkItem Item)
        {
            lock (mQueue)
            {
                mQueue.Enqueue(Item);
                Monitor.Pulse(mQueue);
            }
        }

        // drops the work that is queued and not started
        public void Reset()
        {
            lock (mQueue)
            {
                mQueue.Clear();
            }
        }

        private void Worker()
        {
            while (true)
            {
                AsyncWorkItem item;
                lock (mQueue)
                {
                    while (mQueue.Count == 0)
                        Monitor.Wait(mQueue);
                    item = mQueue.Dequeue();
                }
                try
                {
                    item.DoWork();
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[AsynTaskPool][work]" + item.GetType().Name + ", ex:" + ex.ToString());
                }
            }
        }
    }
}
