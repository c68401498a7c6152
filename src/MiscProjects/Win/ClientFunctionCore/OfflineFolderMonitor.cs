using System;
using System.Collections.Generic;
using System.Threading;

namespace PelleNex
{
    // an item to make available offline: a file, or a folder with or without its sub-folders
    public class SyncItem
    {
        public string ItemPath { get; set; }
        public bool IsFolder { get; set; }
        public bool IncludeSubtree { get; set; }
    }

    /*
     * Keeps the files of the offline folders (FileSysDB.GetOfflineFolders) fetched into the cache:
     * a background thread reads each file that is not cached through the drive (open, read all, close),
     * at once for each item added, and every minute for all offline folders.
     */
    public class OfflineFolderMonitor
    {
        private const int IntervalMs = 60 * 1000;
        private const int ReadChunk = 1024 * 1024;
        private const string ProcName = "OfflineFolderMonitor";

        private List<SyncItem> mPending = new List<SyncItem>();
        private AutoResetEvent mNotifyEvent = new AutoResetEvent(false);
        private Thread mWorkerThread = null;

        public void Start()
        {
            lock (mPending)
            {
                if (mWorkerThread != null)
                    return;
                mWorkerThread = new Thread(WorkerFunc);
                mWorkerThread.IsBackground = true;
                mWorkerThread.Start();
            }
            GTrace.TraceI("[Offline]started");
        }

        public void Stop()
        {
            Thread t;
            lock (mPending)
            {
                t = mWorkerThread;
                mWorkerThread = null;
            }
            if (t == null)
                return;
            mNotifyEvent.Set();
            t.Join();
            GTrace.TraceI("[Offline]stopped");
        }

        public void AddSyncItem(SyncItem Item)
        {
            GTrace.TraceI("[Offline][add]" + Item.ItemPath + ", folder:" + Item.IsFolder + ", subtree:" + Item.IncludeSubtree);
            lock (mPending)
            {
                mPending.Add(Item);
            }
            mNotifyEvent.Set();
        }

        private void WorkerFunc()
        {
            bool fullPass = true;
            // until Stop, or a Start after it, puts another thread in its place
            while (mWorkerThread == Thread.CurrentThread)
            {
                try
                {
                    List<SyncItem> items;
                    lock (mPending)
                    {
                        items = new List<SyncItem>(mPending);
                        mPending.Clear();
                    }
                    foreach (SyncItem item in items)
                    {
                        if (item.IsFolder)
                            SyncFolder(item.ItemPath, item.IncludeSubtree);
                        else
                            SyncFile(item.ItemPath);
                    }

                    if (fullPass)
                    {
                        foreach (user.NamedValue folder in FileSysDB.GetOfflineFolders())
                            SyncFolder(folder.Value, true);
                    }
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[Offline][pass]ex:" + ex.ToString());
                }
                // woken by an added item: only the added items; on the timer: all offline folders
                fullPass = !mNotifyEvent.WaitOne(IntervalMs);
            }
        }

        private void SyncFolder(string Folder, bool IncludeSubtree)
        {
            if (!Folder.StartsWith("/"))
                Folder = "/" + Folder;
            List<CloudFileInfo> contents;
            WOSRESULT r = ClientFileSystem.ListDir(out contents, Folder, false, ListDirOptions.ondemand_sync);
            if (!r.Success || contents == null)
            {
                GTrace.TraceE("[Offline][list]" + Folder + ", failed:" + r.mErrorCode + "," + r.Reason);
                return;
            }
            string prefix = Folder.TrimEnd('/') + "/";
            foreach (CloudFileInfo c in contents)
            {
                string path = prefix + c.RecordName;
                if (c.IsFolder)
                {
                    if (IncludeSubtree)
                        SyncFolder(path, true);
                }
                else
                {
                    SyncFile(path);
                }
            }
        }

        // reads the whole file through the drive so that its FCB keeps it in the cache
        private void SyncFile(string FilePath)
        {
            if (FileFilters.IsTempFile(FilePath, false))
                return;
            CloudFileInfo info = FileSysDB.GetCloudFileInfo(FilePath, false);
            if (info == null || info.IsFolder || info.Size == 0 || info.IsDirty || info.IsUploading || info.IsNew)
                return;
            if (info.State == FCBState.FCB_STATE_CACHED && info.SyncedOffset == info.Size)
                return;

            object h;
            WOSRESULT r = CloudFileHandleMgr.OpenExistingFile(out h, FilePath, true, ProcName);
            if (!r.Success)
            {
                GTrace.TraceE("[Offline][fetch]" + FilePath + ", open failed:" + r.mErrorCode + "," + r.Reason);
                return;
            }
            CloudFileHandle handle = h as CloudFileHandle;
            long offset = 0;
            try
            {
                while (true)
                {
                    byte[] data;
                    r = CloudFileHandleMgr.ReadFile(out data, handle, offset, ReadChunk);
                    if (!r.Success || data == null || data.Length == 0)
                        break;
                    offset += data.Length;
                }
            }
            finally
            {
                CloudFileHandleMgr.CloseFileHandle(handle);
            }
            GTrace.TraceI("[Offline][fetch]" + FilePath + "," + offset + " of " + info.Size + " bytes");
        }
    }
}
