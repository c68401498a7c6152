using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PelleNex
{
    /*
     * Keeps the file cache (<profile>/cache) within the CacheSizeMB setting: every few seconds, while the
     * cache is larger, removes the least recently used cached files that are not dirty, uploading, new,
     * temporary, open or offline, and resets their cache state in FileSysDB so they are fetched again.
     */
    public class LocalFileCacheManager
    {
        private const int IntervalMs = 10 * 1000;
        private const long DefaultCacheSizeMB = 10 * 1024;

        private AutoResetEvent mNotifyEvent = new AutoResetEvent(false);
        private Thread mWorkerThread = null;
        private volatile bool mEnd = false;

        public void Start()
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
            GTrace.TraceI("[CacheMgr]started, limit:" + CacheLimit);
        }

        public void Stop()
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
            GTrace.TraceI("[CacheMgr]stopped");
        }

        private static long CacheLimit
        {
            get
            {
                long mb;
                if (!long.TryParse(WOSSettings.GetString("CacheSizeMB"), out mb) || mb <= 0)
                    mb = DefaultCacheSizeMB;
                return mb * 1024L * 1024L;
            }
        }

        private void WorkerFunc()
        {
            while (!mEnd)
            {
                if (mNotifyEvent.WaitOne(IntervalMs) && mEnd)
                    return;
                try
                {
                    TrimCache();
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[CacheMgr][trim]ex:" + ex.ToString());
                }
            }
        }

        private void TrimCache()
        {
            string root = Path.Combine(ClientOSEnv.ProfileUserPathRoot, "cache");
            if (!Directory.Exists(root))
                return;

            long limit = CacheLimit;
            long total = 0;
            List<FileInfo> files = new List<FileInfo>();
            foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                FileInfo fi = new FileInfo(f);
                files.Add(fi);
                total += fi.Length;
            }
            if (total <= limit)
                return;

            GTrace.TraceW("[CacheMgr][trim]" + CommonUtilsShared.FormatBytes(total) + " over " + CommonUtilsShared.FormatBytes(limit));
            // least recently used first
            files.Sort((a, b) => LastUse(a).CompareTo(LastUse(b)));
            foreach (FileInfo fi in files)
            {
                if (total <= limit || mEnd)
                    break;
                string cloudPath = "/" + Path.GetRelativePath(root, fi.FullName).Replace(Path.DirectorySeparatorChar, '/');
                CloudFileInfo info = FileSysDB.GetCloudFileInfo(cloudPath, true);
                if (info == null || info.State != FCBState.FCB_STATE_CACHED || info.IsDirty || info.IsUploading || info.IsNew
                    || FileFilters.IsTempFile(cloudPath, false)
                    || CloudFileHandleMgr.IsFileOpened(cloudPath) || FileSysDB.IsOffline(cloudPath))
                    continue;

                if (!FileSysDB.SyncOnClose(cloudPath, 0, 0, 0, 0, (long)info.Size, 0))
                {
                    GTrace.TraceE("[CacheMgr][evict]" + cloudPath + ", failed to reset the cache state");
                    continue;
                }
                try
                {
                    long len = fi.Length;
                    DateTime used = LastUse(fi);
                    fi.Delete();
                    total -= len;
                    GTrace.TraceI("[CacheMgr][evict]" + cloudPath + "," + len + ", last used:" + used.ToLocalTime());
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[CacheMgr][evict]" + cloudPath + ", ex:" + ex.Message);
                }
            }
        }

        private static DateTime LastUse(FileInfo fi)
        {
            return fi.LastAccessTimeUtc > fi.LastWriteTimeUtc ? fi.LastAccessTimeUtc : fi.LastWriteTimeUtc;
        }
    }
}
