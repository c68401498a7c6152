using System;
using System.Collections.Generic;
using System.Threading;

namespace PelleNex
{
    /*
     * Watches which local processes hold the drive's files open: every few seconds, and at once after
     * a file is created through the drive, hands the list to the lock manager and to the open handles.
     */
    public static class LocalOpenFileMgr
    {
        private const int IntervalMs = 5000;
        private static Thread mWorkerThread = null;
        private static AutoResetEvent mNotifyEvent = new AutoResetEvent(false);
        private static volatile bool mEnd = false;

        public static void Start()
        {
            lock (mNotifyEvent)
            {
                if (mWorkerThread != null)
                    return;
                mEnd = false;
                mWorkerThread = new Thread(WorkerFunc);
                mWorkerThread.IsBackground = true;
                mWorkerThread.Start();
            }
            GTrace.TraceI("[LocalOpenFile]started, mount point:" + BrandingMgrBase.DriveMountPoint);
        }

        public static void Stop()
        {
            Thread t;
            lock (mNotifyEvent)
            {
                t = mWorkerThread;
                mWorkerThread = null;
                mEnd = true;
            }
            if (t == null)
                return;
            mNotifyEvent.Set();
            t.Join();
            GTrace.TraceI("[LocalOpenFile]stopped");
        }

        public static void OnFileCreated()
        {
            mNotifyEvent.Set();
        }

        private static void WorkerFunc()
        {
            while (!mEnd)
            {
                if (mNotifyEvent.WaitOne(IntervalMs))
                {
                    if (mEnd)
                        return;
                    // the process gets its file descriptor once the create through the drive has returned
                    Thread.Sleep(500);
                }

                try
                {
                    List<DriveOpenFile> opens = LocalOSFileSys.GetAllOpenFiles();
                    if (mEnd)
                        return;
                    CloudFileLockMgr.OnLocalOpenFiles(opens);
                    foreach (DriveOpenFile f in opens)
                        CloudFileHandleMgr.SetFileOpenProcessInfo(f);
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[LocalOpenFile][scan]ex:" + ex.ToString());
                }
            }
        }
    }
}
