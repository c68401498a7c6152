/*
 * Keeps the cached state of one cloud path and handles its reads, writes, renames, deletes and
 * folder listings. State includes size, how much of the local cache file is filled, the dirty,
 * uploading and new flags, times and attributes. Reads are served from the local cache file below
 * SyncedOffset. Past that point a cloud file is opened, it feeds bytes back through OnData, and
 * the reader polls until SyncedOffset covers the requested range. Writes, truncation and
 * allocation go to the local cache file under mLocalCacheFileLock and set Dirty. Close turns the
 * gathered flags into queued sync tasks, change notifications and a database record through
 * CommitToCloud or CommitDelete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace PelleNex
{
    public class CloudFileFCB : CloudFileReaderInterface
    {
        /// <summary>
        /// Rename moves the previous value of CloudFilePath into OldCloudFilePath. For files the
        /// old path stays set until Close, and CommitToCloud uses it to choose between a move, an
        /// upload plus delete, or nothing.
        /// </summary>
        public string CloudFilePath { get; set; }
        public string OldCloudFilePath { get; set; }

        /// <summary>
        /// Derived from the Directory bit of FileAttr on every read, so replacing FileAttr can
        /// change it. SetFileBasicInfo copies the existing bit forward to keep it stable.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return (FileAttr & SMBLibrary.FileAttributes.Directory) == SMBLibrary.FileAttributes.Directory;
            }
        }

        /// <summary>
        /// Compared against FCBState values: NONE means no usable cache, SYNCING means a cloud
        /// download is filling the cache, and CACHED or NEW means local reads are served without
        /// the cloud.
        /// </summary>
        public uint State { get; set; }
        /// <summary>
        /// Bytes before this offset are treated as present in the local cache file. Reads below it
        /// go to the cache, and OnData only accepts a chunk that starts exactly here.
        /// </summary>
        public long SyncedOffset { get; set; }
        /// <summary>
        /// Set to 1 by successful writes and truncation. CommitToCloud resets it to 0 after queuing
        /// the upload.
        /// </summary>
        public uint Dirty { get; set; }
        public uint Uploading { get; set; }
        /// <summary>
        /// Becomes 1 only when the constructor gets no stored record. Close then reports the entry
        /// as added, creates folders in the cloud, and deletes it locally only.
        /// </summary>
        public uint NewFile { get; set; }
        public uint Deleting { get; set; }
        /// <summary>
        /// Set from the cloud file's total size when ReadCloudCacheFile opens it. OnData marks the
        /// cache complete once SyncedOffset reaches this value.
        /// </summary>
        public ulong CloudSize { get; set; }
        /// <summary>
        /// Raw value restored from the stored record. The constructor casts it into Permission only
        /// when a record exists.
        /// </summary>
        public uint Perms { get; set; }
        public ulong Size { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastModifyTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public DateTime AccessTime { get; set; }
        /// <summary>
        /// Time the cache or listing was last confirmed. VerifyLocalCache uses it to expire
        /// restored file caches, and ListDir uses it to refresh folder listings after
        /// mDirCacheDurationSeconds.
        /// </summary>
        public DateTime CacheTime { get; set; }
        /// <summary>
        /// Only recorded here. The actual removal happens at Close, when CommitToCloud sees the
        /// flag and hands off to CommitDelete.
        /// </summary>
        public bool PendingDelete { get; set; }
        public SMBLibrary.FileAttributes FileAttr { get; set; }
        /// <summary>
        /// Result of FileFilters.IsTempFile, recomputed on every rename. Temp entries are never
        /// uploaded, never fetched from the cloud and never reported as changes.
        /// </summary>
        public bool TempFile { get; set; }
        public AccessRight Permission { get; set; }

        /// <summary>
        /// Kind passed with every FileChangeEntry this class builds, following IsFolder.
        /// </summary>
        private ChangeEntryType ChangeType
        {
            get
            {
                if (IsFolder)
                    return ChangeEntryType.folder;
                return ChangeEntryType.@file;
            }
        }

        /// <summary>
        /// True when the cache can answer reads without the cloud. That is the case when the whole
        /// file was cached (CACHED), the entry was created locally (NEW), or it has local writes
        /// (Dirty == 1). A restored entry reset to NONE with Dirty 0 returns false, so ReadFile
        /// falls through to the partial or cloud paths.
        /// </summary>
        public bool LocalCacheAvailabe
        {
            get
            {
                if (State == FCBState.FCB_STATE_CACHED || State == FCBState.FCB_STATE_NEW)
                    return true;
                return Dirty == 1;
            }
        }

        /// <summary>
        /// Records whether CacheTime changed during this open. CommitToCloud passes the real ticks
        /// to SyncOnClose only when this is set, and 0 otherwise.
        /// </summary>
        private bool mCacheTimeUpdated = false;
        /// <summary>
        /// Lifetime of a cached folder listing, 3600 seconds or one hour. ListDir goes back to the
        /// cloud once CacheTime is older than this.
        /// </summary>
        private long mDirCacheDurationSeconds = 3600L;
        /// <summary>
        /// Opened lazily by OpenLocalFile on first use. Close and CommitDelete act on it, and
        /// Rename closes it so the next access reopens the cache under the new path.
        /// </summary>
        private LocalCachedFile mCachedFile = null;
        /// <summary>
        /// Opened by the first cloud read, with this object passed as the receiver of OnData. Close
        /// closes it and sets it to null.
        /// </summary>
        private CloudFile mCloudFile = null;
        /// <summary>
        /// Guards mCachedFile, mCloudFile and the Size and SyncedOffset updates made alongside
        /// cache reads and writes. It keeps OnData, WriteFile and the read paths from interleaving.
        /// </summary>
        private object mLocalCacheFileLock = new object();
        /// <summary>
        /// Handles currently open on this entry. Every access in this class locks the list object
        /// itself, so outside callers should do the same.
        /// </summary>
        public List<CloudFileHandle> mOpeningHandles = new List<CloudFileHandle>();
        /// <summary>
        /// Starts at 1 so the creator holds the first reference. AddRef and Release only adjust the
        /// count and return the new value.
        /// </summary>
        private long mRef = 1L;

        /// <summary>
        /// Shared by all instances, because only one root exists. It starts one day back, so the
        /// first root listing (more than 30 minutes old) syncs from the cloud.
        /// </summary>
        private static DateTime mRootCacheTime = DateTime.Now.AddDays(-1);

        /// <summary>
        /// Builds a temp entry in the NEW state with no path. NEW makes LocalCacheAvailabe true, so
        /// reads never reach the cloud, and a CacheTime one year old marks any listing as stale.
        /// </summary>
        public CloudFileFCB()
        {
            CreationTime = DateTime.Now;
            LastModifyTime = CreationTime;
            ChangeTime = LastModifyTime;
            AccessTime = LastModifyTime;
            CacheTime = DateTime.Now.AddYears(-1);
            SyncedOffset = 0;
            FileAttr = SMBLibrary.FileAttributes.Normal;
            Dirty = 0;
            Uploading = 0;
            NewFile = 0;
            Deleting = 0;
            CloudSize = 0;
            Perms = 120;
            Size = 0;
            State = FCBState.FCB_STATE_NEW;
            PendingDelete = false;
            TempFile = true;
            OldCloudFilePath = null;
            Permission = AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE | AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST;
        }

        /// <summary>
        /// Restores the entry from a stored record when fileInfo is given, otherwise starts a new
        /// entry with NewFile = 1. A restored entry is checked by VerifyLocalCache, which may
        /// discard a stale or partial cache before any read.
        /// </summary>
        public CloudFileFCB(string CloudPath, SMBLibrary.FileAttributes attr, CloudFileInfo fileInfo)
        {
            CloudFilePath = CloudPath;
            CreationTime = DateTime.Now;
            LastModifyTime = CreationTime;
            State = FCBState.FCB_STATE_NONE;
            CacheTime = DateTime.Now.AddYears(-1);
            Permission = AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE | AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST;
            SyncedOffset = 0;
            FileAttr = attr;
            Dirty = 0;
            Uploading = 0;
            NewFile = 0;
            Deleting = 0;
            CloudSize = 0;
            Perms = 120;
            Size = 0;
            PendingDelete = false;
            OldCloudFilePath = null;

            string tag;
            if (!ReferenceEquals(fileInfo, null))
            {
                // The record's attributes replace the attr argument, so attr only matters for new
                // entries.
                FileAttr = (SMBLibrary.FileAttributes)fileInfo.dwFileAttributes;
                SyncedOffset = (long)fileInfo.SyncedOffset;
                Size = fileInfo.Size;
                // Record times are Windows file times, 100 ns ticks since 1601 UTC.
                // DateTime.FromFileTime turns them into local times.
                CreationTime = DateTime.FromFileTime((long)fileInfo.CreationTime);
                LastModifyTime = DateTime.FromFileTime((long)fileInfo.LastModifyTime);
                State = fileInfo.State;
                Dirty = fileInfo.Dirty;
                Uploading = fileInfo.Uploading;
                Deleting = fileInfo.Deleting;
                CloudSize = fileInfo.CloudSize;
                Perms = fileInfo.Perms;
                // Stored cache times are UTC ticks, the form CommitToCloud and ListDir write. A
                // zero value keeps the one-year-old default, which VerifyLocalCache then treats as
                // expired.
                if (fileInfo.CacheTime != 0)
                    CacheTime = new DateTime(fileInfo.CacheTime).ToLocalTime();

                // TempFile has to be set before VerifyLocalCache runs, because that method returns
                // early for temp entries and leaves their state untouched.
                TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);
                // May reset State to NONE and SyncedOffset to 0. That changes the
                // LocalCacheAvailabe result used just below.
                VerifyLocalCache();

                GTrace.TraceI("[FCB][open]" + CloudFilePath + ",restored, State=" + State
                    + ", SyncedOffset=" + SyncedOffset + ", Uploading:" + Uploading
                    + ", Dirty=" + Dirty + ", perms:" + Perms
                    + ", CacheTime=" + CacheTime.ToLocalTime().ToString() + ", attr:" + FileAttr);

                tag = IsFolder ? "[FCB][foldercache]" : "[FCB][cache]";
                if (LocalCacheAvailabe)
                {
                    TimeSpan stale = DateTime.Now - CacheTime;
                    GTrace.TraceI(tag + CloudFilePath + ", stalesec:" + stale.TotalSeconds
                        + ", synced:" + SyncedOffset + ", Size:" + Size
                        + ",cachetime:" + CacheTime.ToLocalTime().ToString());
                }
                else
                {
                    GTrace.TraceW(tag + CloudFilePath + ", none");
                }
                // Only restored entries take their permissions from the record. New entries keep
                // the full read, write, delete and list set given above.
                Permission = (AccessRight)Perms;
            }
            else
            {
                TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);
                GTrace.TraceI("[FCB][open]" + CloudFilePath + ", new, State=" + State
                    + ", SyncedOffset=" + SyncedOffset + ", Uploading:" + Uploading + ", Dirty=" + Dirty);
                // Marks the entry as created locally. On close, folders get a MKDIR task, files
                // are reported as added, and a pending delete never reaches the cloud.
                NewFile = 1;
                tag = IsFolder ? "[FCB][foldercache]" : "[FCB][cache]";
                GTrace.TraceI(tag + CloudFilePath + ", New");
            }
            // Both branches leave the change and access times equal to the final LastModifyTime,
            // including a modified time restored from the record.
            ChangeTime = LastModifyTime;
            AccessTime = LastModifyTime;
        }

        /// <summary>
        /// Uses Normal attributes, so an entry built without a record is treated as a file, not a
        /// folder.
        /// </summary>
        public CloudFileFCB(string CloudPath, CloudFileInfo fileInfo)
            : this(CloudPath, SMBLibrary.FileAttributes.Normal, fileInfo)
        {
        }

        /// <summary>
        /// Decides whether a restored cache can still be used; if not, it resets State to NONE and
        /// SyncedOffset to 0. The checks run in this order: temp entries are left alone, a leftover
        /// SYNCING state is reset, non-CACHED states are left, partial caches are reset, and then
        /// age decides. With change notifications enabled a cache lasts up to 30 days, otherwise 2
        /// hours. Example: a cache confirmed 5 hours ago is kept only if notifications are on.
        /// </summary>
        private void VerifyLocalCache()
        {
            if (TempFile)
            {
                GTrace.TraceW("[FCB][cache]" + CloudFilePath + ",[check]local only");
                return;
            }
            // Right after construction mCloudFile is null, so nothing in this object will go on
            // feeding a SYNCING cache restored from the record.
            if (State == FCBState.FCB_STATE_SYNCING)
            {
                GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",[check]expired, reset sycing");
                State = FCBState.FCB_STATE_NONE;
                SyncedOffset = 0;
                return;
            }
            if (State != FCBState.FCB_STATE_CACHED)
            {
                GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",[check]no cache");
                return;
            }

            // A CACHED record must hold the whole file. For example, Size 1000 with SyncedOffset
            // 600 means the cache is incomplete, and it is discarded.
            if (SyncedOffset != (long)Size)
            {
                GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",[check]expired, size mismatch:"
                    + DateTime.Now.ToLocalTime().ToString() + "," + CacheTime.ToLocalTime().ToString()
                    + ", " + Size + ", " + SyncedOffset);
                State = FCBState.FCB_STATE_NONE;
                SyncedOffset = 0;
                return;
            }

            TimeSpan age = DateTime.Now - CacheTime;
            if (FileChangeManager.ChangeNotificationEnabled() && age.TotalDays < 30)
            {
                GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",[check]not expired, with change notification:" + age.TotalDays + " days");
                return;
            }
            if (age.TotalHours < 2)
            {
                GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",[check]not expired" + age.TotalHours + " hours");
            }
            else
            {
                GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",[check]expired:"
                    + DateTime.Now.ToLocalTime().ToString() + "," + CacheTime.ToLocalTime().ToString());
                State = FCBState.FCB_STATE_NONE;
                SyncedOffset = 0;
            }
        }

        /// <summary>
        /// Locks on this instance so concurrent increments are not lost, and returns the count
        /// after the change.
        /// </summary>
        public long AddRef()
        {
            lock (this)
            {
                mRef++;
                return mRef;
            }
        }

        /// <summary>
        /// Returns the count after decrementing. The caller decides what to do when it reaches
        /// zero.
        /// </summary>
        public long Release()
        {
            lock (this)
            {
                mRef--;
                return mRef;
            }
        }

        /// <summary>
        /// Copies the current state into a record supplied by the caller, in the same units the
        /// constructor reads back: file times, and a relative RecordName from CloudPath.GetRelName.
        /// CacheTime, NewFile and TempFile are not part of this copy.
        /// </summary>
        public void GetFCBInfo(CloudFileInfo fileInfo)
        {
            fileInfo.RecordName = CloudPath.GetRelName(CloudFilePath);
            fileInfo.dwFileAttributes = (uint)FileAttr;
            fileInfo.SyncedOffset = (ulong)SyncedOffset;
            fileInfo.Size = Size;
            fileInfo.CreationTime = (ulong)CreationTime.ToFileTime();
            fileInfo.LastModifyTime = (ulong)LastModifyTime.ToFileTime();
            fileInfo.ChangeTime = ChangeTime.ToFileTime();
            fileInfo.LastAccessTime = AccessTime.ToFileTime();
            fileInfo.State = State;
            fileInfo.Dirty = Dirty;
            fileInfo.Uploading = Uploading;
            fileInfo.Deleting = Deleting;
            fileInfo.CloudSize = CloudSize;
            fileInfo.Perms = Perms;
            fileInfo.PendingDelete = PendingDelete;
        }

        /// <summary>
        /// Passes the process information to every registered handle. Folders and temp entries are
        /// skipped.
        /// </summary>
        public void SetFileOpenProcessInfo(DriveOpenFile dof)
        {
            if (IsFolder || TempFile)
                return;
            lock (mOpeningHandles)
            {
                foreach (CloudFileHandle handle in mOpeningHandles)
                    handle.SetFileOpenProcessInfo(dof);
            }
        }

        /// <summary>
        /// List.Add permits duplicates, so registering the same handle twice adds it twice. This
        /// method returns success in every case.
        /// </summary>
        public WOSRESULT RegisterFileHandle(CloudFileHandle cfh)
        {
            lock (mOpeningHandles)
            {
                mOpeningHandles.Add(cfh);
            }
            return new WOSRESULT(0, "");
        }

        /// <summary>
        /// Removes only the first matching entry. A handle that is not registered is a no-op that
        /// still returns success, and an exception comes back as an unexpected-error result.
        /// </summary>
        public WOSRESULT DeRegisterHandle(CloudFileHandle cfh)
        {
            try
            {
                lock (mOpeningHandles)
                {
                    mOpeningHandles.Remove(cfh);
                }
                return new WOSRESULT(0, "");
            }
            catch (Exception ex)
            {
                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, ex.ToString());
            }
        }

        /// <summary>
        /// The cache and cloud files are closed before the commit, so a pending delete in
        /// CommitDelete acts on a closed cache file. Every change collected during the commit goes
        /// to FileChangeManager in one call, even an empty list. Both file fields are cleared last,
        /// so a later access reopens them.
        /// </summary>
        public void Close()
        {
            if (mCachedFile != null)
                mCachedFile.Close();
            if (mCloudFile != null)
                mCloudFile.Close();

            List<FileChangeEntry> changes = new List<FileChangeEntry>();
            CommitToCloud(changes);
            FileChangeManager.OnFileChanges(changes);
            mCloudFile = null;
            mCachedFile = null;
        }

        /// <summary>
        /// Writes a readable dump of the entry and each open handle to the builder, ending with a
        /// separator line.
        /// </summary>
        public void GetFCBString(StringBuilder sb)
        {
            sb.AppendLine(CloudFilePath + "\n State=" + State + ", SyncedOffset=" + SyncedOffset
                + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", Size=" + Size
                + ", CacheTime=" + CacheTime.ToLocalTime().ToString());
            lock (mOpeningHandles)
            {
                foreach (CloudFileHandle h in mOpeningHandles)
                {
                    sb.AppendLine("[h]" + h.HandleId + ", Access:" + CloudFileHandleMgr.GetAccessMaskString(h.DesiredAccessMask)
                        + ", share:" + h.FileShareAccess + ", pos:" + h.FileAccessPosition + "," + h.ProcInfo);
                }
            }
            sb.AppendLine("-------------------------------------------------------------------------------------------------------------------------------------------------------------------------------");
        }

        /// <summary>
        /// Chooses the read source in order: a complete or locally written cache, then waiting on
        /// an active download, then the cached prefix, then end of file for temp entries, then the
        /// cloud. Example: with Size 1000 fully cached, a read at 900 for 4096 bytes returns 100
        /// bytes. A read at 1000 returns an empty array with WR_END_OF_FILE.
        /// </summary>
        public WOSRESULT ReadFile(out byte[] data, long offset, int maxCount)
        {
            data = null;
            if (LocalCacheAvailabe)
            {
                if (offset < SyncedOffset)
                {
                    GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ",szie:" + Size + ", cached, offset:" + offset
                        + ", syncedoff:" + SyncedOffset + ", maxcount:" + maxCount);
                    WOSRESULT result = ReadLocalCacheFile(out data, offset, maxCount);
                    // This only detects and traces a read that reaches the exact end of the file;
                    // the result is returned unchanged either way.
                    if (result.Success && data != null && offset + maxCount > (long)Size && offset + data.Length == (long)Size)
                    {
                        GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ",szie:" + Size + ", cached, offset:" + offset
                            + ", syncedoff:" + SyncedOffset + ", maxcount:" + maxCount + ",read:" + data.Length + ", end of file");
                    }
                    return result;
                }

                data = new byte[0];
                GTrace.TraceE("[FCB][ReadFile]" + CloudFilePath + ", cached, end of file, offset:" + offset
                    + ", syncedoff:" + SyncedOffset + ", maxcount:" + maxCount);
                return WOSRESULT.WR_END_OF_FILE;
            }

            // Another reader's download is in progress. Up to 60 polls of 500 ms, 30 seconds in
            // total, let SyncedOffset reach the end of the wanted range. Example: offset 0,
            // maxCount 65536 and Size 10000 give an end of 10000. The code then continues whether
            // or not the wait succeeded.
            if (State == FCBState.FCB_STATE_SYNCING && !TempFile)
            {
                ulong end = (ulong)offset + (ulong)maxCount;
                if (end > Size)
                    end = Size;
                for (int i = 0; i < 60; i++)
                {
                    if (State != FCBState.FCB_STATE_SYNCING || end <= (ulong)SyncedOffset)
                    {
                        GTrace.TraceI("[FCB][ReadFile][wait]" + CloudFilePath + "," + end + "," + SyncedOffset + "," + Size + ", done");
                        break;
                    }
                    GTrace.TraceW("[FCB][ReadFile][wait]" + CloudFilePath + "," + end + "," + SyncedOffset + "," + Size + ", wait");
                    try
                    {
                        Thread.Sleep(500);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Returns only what is cached instead of waiting longer. Example: offset 100,
            // SyncedOffset 400 and maxCount 1000 read 300 bytes.
            if (offset < SyncedOffset)
            {
                if (maxCount > SyncedOffset - offset)
                    maxCount = (int)(SyncedOffset - offset);
                GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ", partial cached, offset:" + offset
                    + ", syncedoff:" + SyncedOffset + ", size:" + Size + ", State:" + State + ", maxcount:" + maxCount);
                return ReadLocalCacheFile(out data, offset, maxCount);
            }
            // A temp entry has no cloud copy, so anything past its cached prefix counts as end of
            // file.
            if (TempFile)
            {
                GTrace.TraceE("[FCB][ReadFile]" + CloudFilePath + ", cached, end of temp file, offset:" + offset
                    + ", syncedoff:" + SyncedOffset + ", maxcount:" + maxCount);
                return WOSRESULT.WR_END_OF_FILE;
            }
            GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ", from cloud, offset:" + offset
                + ", syncedoff:" + SyncedOffset + ", maxcount:" + maxCount);
            return ReadCloudCacheFile(out data, offset, maxCount);
        }

        /// <summary>
        /// Writes go to the local cache file only; the cloud is updated at Close through a PUT
        /// task. Size grows to the end of the write when the write extends it. SyncedOffset moves
        /// to the write's end when the write starts at or runs past it. Example: with SyncedOffset
        /// 100, 50 bytes at 100 give 150; 50 bytes at 300 then give 350; a write at 20 leaves it at
        /// 350.
        /// </summary>
        public WOSRESULT WriteFile(out int numberOfBytesWritten, long offset, byte[] data)
        {
            WOSRESULT result = OpenLocalFile();
            if (!result.Success)
            {
                numberOfBytesWritten = 0;
                GTrace.TraceE("[FCB][WriteFile][failed]open cache file failed:" + CloudFilePath + ", offset=" + offset
                    + ", len=" + data.Length + ", soff=" + SyncedOffset + ", size=" + Size + ", csize=" + CloudSize
                    + "," + result.StatusCode + "," + result.Reason);
                return result;
            }

            lock (mLocalCacheFileLock)
            {
                result = mCachedFile.WriteFile(out numberOfBytesWritten, offset, data, -1);
                if (result.Success)
                {
                    // Dirty = 1 makes LocalCacheAvailabe true, so later reads come from the cache
                    // and Close queues an upload.
                    Dirty = 1;
                    if (offset + numberOfBytesWritten > (long)Size)
                        Size = (ulong)offset + (ulong)numberOfBytesWritten;
                    if (offset == SyncedOffset)
                    {
                        SyncedOffset += numberOfBytesWritten;
                        GTrace.TraceI("[FCB][WriteFile]" + CloudFilePath + ", offset=" + offset + ", len=" + data.Length
                            + ", wri=" + numberOfBytesWritten + ", soff=" + SyncedOffset + ", Size=" + Size + ", Csize" + CloudSize);
                    }
                    else
                    {
                        if (offset + numberOfBytesWritten > SyncedOffset)
                            SyncedOffset = offset + numberOfBytesWritten;
                        GTrace.TraceE("[FCB][WriteFile]" + CloudFilePath + ", offset=" + offset + ", len=" + data.Length
                            + ", wri=" + numberOfBytesWritten + ", soff=" + SyncedOffset + ", size=" + Size + ", Csize=" + CloudSize + ",[outband]");
                    }
                    return result;
                }
            }

            // Reached only when the cache write failed. numberOfBytesWritten holds whatever the
            // cache file reported.
            GTrace.TraceE("[FCB][WriteFile]" + CloudFilePath + ", offset=" + offset + ", len=" + data.Length
                + ", soff=" + SyncedOffset + ", size=" + Size + ", csize=" + CloudSize
                + "," + result.StatusCode + "," + result.Reason);
            return result;
        }

        /// <summary>
        /// Runs under the cache lock. It closes the cache file handle so the next access reopens
        /// under the new name, and it moves the file's cache copy with
        /// LocalCachedFile.RenameFileCahe. For files, the cloud-side move is left to Close through
        /// OldCloudFilePath. For folders, the cloud side is handled here, either directly or by a
        /// queued task. In both cases the new path is written to FileSysDB before returning.
        /// </summary>
        public WOSRESULT Rename(string newcloudpath)
        {
            lock (mLocalCacheFileLock)
            {
                if (mCachedFile != null)
                {
                    mCachedFile.Close();
                    mCachedFile = null;
                }
                if (!IsFolder)
                    LocalCachedFile.RenameFileCahe(CloudFilePath, newcloudpath);

                OldCloudFilePath = CloudFilePath;
                CloudFilePath = newcloudpath;
                TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);

                if (IsFolder)
                {
                    // Both names are real and no upload is pending, so the folder is moved right
                    // away through StorageClient.MoveFolder, waiting for its result.
                    if (!FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder) && Uploading == 0)
                    {
                        GTrace.TraceW("[FCB][folderrename]" + CloudFilePath + ", syncrename, state:" + State + ", dirty:" + Dirty
                            + ", size:" + Size + ", syncedoffset:" + SyncedOffset + ", time:" + CacheTime.ToLocalTime().ToString()
                            + ", from:" + OldCloudFilePath);
                        ClientCoreSDKBase client = new StorageClient();
                        user.Result result = client.MoveFolder(OldCloudFilePath, CloudFilePath, false);
                        if (ReferenceEquals(result, null) || !result.Success)
                        {
                            // A failed move restores the old path and temp flag, leaving the entry
                            // as it was before the call, except that its cache file handle has
                            // been closed.
                            CloudFilePath = OldCloudFilePath;
                            OldCloudFilePath = null;
                            TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);
                            return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to commit");
                        }
                        // One day back is older than the one-hour listing lifetime, so the next
                        // ListDir reloads the moved folder from the cloud. OldCloudFilePath is
                        // cleared so Close queues no second move.
                        CacheTime = DateTime.Now.AddDays(-1);
                        mCacheTimeUpdated = true;
                        OldCloudFilePath = null;
                    }
                    else
                    {
                        // In this branch OldCloudFilePath stays set. CommitToCloud's folder branch
                        // uses it only to avoid reporting the folder as added again.
                        List<FileChangeEntry> changes = new List<FileChangeEntry>();
                        GTrace.TraceW("[FCB][folderrename]" + CloudFilePath + ", rename, state:" + State + ", dirty:" + Dirty
                            + ", size:" + Size + ", syncedoffset:" + SyncedOffset + ", time:" + CacheTime.ToLocalTime().ToString()
                            + ", from:" + OldCloudFilePath);
                        // Real name to real name: a MOVEFOLDER task with the new path first and
                        // the old path second, reported as an old-name and new-name pair.
                        if (!FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                        {
                            SyncTaskMgr.AddSyncTask("MOVEFOLDER", CloudFilePath, OldCloudFilePath, "", 0);
                            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_OLD_NAME, OldCloudFilePath, ChangeType, 0));
                            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_NEW_NAME, CloudFilePath, ChangeType, OldCloudFilePath, 0));
                        }
                        else if (FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                        {
                            SyncTaskMgr.AddSyncTask("MKDIR", CloudFilePath, "", "", 0);
                            CloudFileSystem.UploadLocalTempFolder(CloudFilePath, OldCloudFilePath);
                            FileSysDB.DeleteFileItem(OldCloudFilePath);
                            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_ADDED, CloudFilePath, ChangeType, 0));
                        }
                        if (changes.Count != 0)
                            FileChangeManager.OnFileChanges(changes);
                    }
                }
                else
                {
                    GTrace.TraceW("[FCB][cache]" + CloudFilePath + ", rename, state:" + State + ", dirty:" + Dirty
                        + ", size:" + Size + ", syncedoffset:" + SyncedOffset + ", time:" + CacheTime.ToLocalTime().ToString()
                        + ", from:" + OldCloudFilePath + ", Attr:" + FileAttr);
                }

                // Any rename clears the Hidden attribute before the record for the new path is
                // written.
                FileAttr &= ~SMBLibrary.FileAttributes.Hidden;
                FileSysDB.AddOrUpdateFileItem(CloudFilePath, "", (ulong)CreationTime.ToFileTime(), (ulong)LastModifyTime.ToFileTime(),
                    (uint)FileAttr, Size, 0, "", 120, null, false, false, 1);
                // Success is reported only when SyncOnClose succeeds; the uploading flag is stored
                // only then. Unlike CommitToCloud, this passes the current CacheTime ticks whether
                // or not mCacheTimeUpdated is set.
                if (FileSysDB.SyncOnClose(CloudFilePath, SyncedOffset, Dirty, State, SyncedOffset, (long)Size, CacheTime.ToUniversalTime().Ticks))
                {
                    FileSysDB.UpdateItemUploading(CloudFilePath, Uploading);
                    return WOSRESULT.WR_SUCCESS;
                }
                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to update file system db" + CloudFilePath);
            }
        }

        /// <summary>
        /// Creation times from 1990 or earlier are ignored. This covers values such as DateTime's
        /// default or a zero file time, which is 1601. The modified, change and access times are
        /// always taken, but only the creation time, modified time and attributes go to FileSysDB.
        /// </summary>
        public WOSRESULT SetFileBasicInfo(SMBLibrary.FileAttributes attr, DateTime CTime, DateTime ModifyTime, DateTime ChTime, DateTime ATime)
        {
            if (CTime.Year > 1990)
                CreationTime = CTime;
            // no attributes (0) leaves them as they are; a file stays a file and a folder a folder
            if (attr != 0)
                FileAttr = (attr & ~SMBLibrary.FileAttributes.Directory) | (FileAttr & SMBLibrary.FileAttributes.Directory);
            LastModifyTime = ModifyTime;
            ChangeTime = ChTime;
            AccessTime = ATime;
            if (FileSysDB.SetFileBasicInfo(CloudFilePath, (ulong)CreationTime.ToFileTime(), (ulong)ModifyTime.ToFileTime(), (uint)FileAttr))
                return WOSRESULT.WR_SUCCESS;
            return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to commit");
        }

        /// <summary>
        /// Truncates or extends the cache file to offset and makes Size whatever SetAllocation
        /// returns, up or down, marking the entry dirty. Example: Size and SyncedOffset both 1000,
        /// truncated to 400, leave both at 400, so reads past 400 no longer come from the cache.
        /// </summary>
        public WOSRESULT SetEndOfFile(long offset)
        {
            WOSRESULT result = OpenLocalFile();
            if (!result.Success)
            {
                GTrace.TraceE("[FCB][setend][failed]open cache file failed:" + CloudFilePath + "," + offset + "," + SyncedOffset
                    + "," + Size + "," + CloudSize + "," + result.StatusCode + "," + result.Reason);
                return result;
            }

            lock (mLocalCacheFileLock)
            {
                long newSize = mCachedFile.SetAllocation(offset);
                if (newSize == -1)
                {
                    GTrace.TraceE("[FCB][setend][failed]" + CloudFilePath + "," + offset + "," + SyncedOffset
                        + "," + Size + "," + CloudSize + "," + result.StatusCode + "," + result.Reason);
                    return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to set end of file for cache file");
                }
                Size = (ulong)newSize;
                Dirty = 1;
                if (newSize < SyncedOffset)
                    SyncedOffset = newSize;
            }
            return WOSRESULT.WR_SUCCESS;
        }

        /// <summary>
        /// A root path, given as null, empty or "/", also moves the shared root time. ListDir on
        /// "/" then stays local-only for another 30 minutes.
        /// </summary>
        public void UpdateCacheTime(DateTime NewCacheTime)
        {
            CacheTime = NewCacheTime;
            mCacheTimeUpdated = true;
            if (string.IsNullOrEmpty(CloudFilePath) || CloudFilePath == "/")
                mRootCacheTime = NewCacheTime;

            string tag = IsFolder ? "[FCB][foldercache]" : "[FCB][cache]";
            GTrace.TraceW(tag + CloudFilePath + ", uodatecachetime, state:" + State + ", dirty:" + Dirty
                + ", size:" + Size + ", syncedoffset:" + SyncedOffset + ", time:" + CacheTime.ToLocalTime().ToString()
                + ", from:" + OldCloudFilePath);
        }

        /// <summary>
        /// Keeps the field and its database copy equal. CommitToCloud calls this before queuing an
        /// upload.
        /// </summary>
        public void UpdateUploadingFlag(uint flag)
        {
            Uploading = flag;
            FileSysDB.UpdateItemUploading(CloudFilePath, Uploading);
        }

        /// <summary>
        /// Uses the same SetAllocation call as SetEndOfFile, but only a smaller result changes Size
        /// and sets Dirty. Example: Size 400 with allocation 4096 keeps Size 400, while allocation
        /// 100 gives Size 100 and marks it dirty.
        /// </summary>
        public WOSRESULT SetAllocationOfFile(long offset)
        {
            WOSRESULT result = OpenLocalFile();
            if (!result.Success)
            {
                GTrace.TraceE("[FCB][setalloc][failed]open cache file failed:" + CloudFilePath + "," + offset + "," + SyncedOffset
                    + "," + Size + "," + CloudSize + "," + result.StatusCode + "," + result.Reason);
                return result;
            }

            lock (mLocalCacheFileLock)
            {
                long newSize = mCachedFile.SetAllocation(offset);
                if (newSize == -1)
                {
                    GTrace.TraceE("[FCB][setalloc][failed]" + CloudFilePath + "," + offset + "," + SyncedOffset
                        + "," + Size + "," + CloudSize + "," + result.StatusCode + "," + result.Reason);
                    return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to set allocation size for cache file");
                }
                if (newSize < (long)Size)
                {
                    Size = (ulong)newSize;
                    Dirty = 1;
                }
                if (newSize < SyncedOffset)
                    SyncedOffset = newSize;
            }
            return WOSRESULT.WR_SUCCESS;
        }

        /// <summary>
        /// Only flags the entry; the deletion itself runs at Close.
        /// </summary>
        public WOSRESULT SetPendingDelete(bool pd)
        {
            PendingDelete = pd;
            return WOSRESULT.WR_SUCCESS;
        }

        /// <summary>
        /// Opens the cache file once and reuses it. The lock stops two callers from opening it at
        /// the same time.
        /// </summary>
        private WOSRESULT OpenLocalFile()
        {
            lock (mLocalCacheFileLock)
            {
                if (mCachedFile != null)
                    return WOSRESULT.WR_SUCCESS;
                return LocalCachedFile.OpenCacheFile(out mCachedFile, CloudFilePath);
            }
        }

        /// <summary>
        /// Limits the read to the cached prefix. Example: offset 300, SyncedOffset 400 and maxCount
        /// 4096 read 100 bytes. Callers only call it with offset below SyncedOffset, or with a
        /// range already covered. Any exception is turned into a result instead of being thrown.
        /// </summary>
        private WOSRESULT ReadLocalCacheFile(out byte[] data, long offset, int maxCount)
        {
            GTrace.TraceI("[FCB][r][cache]" + CloudFilePath + "," + offset + "," + maxCount + "," + SyncedOffset + "," + Size + "," + CloudSize);
            data = null;
            try
            {
                WOSRESULT result = OpenLocalFile();
                if (!result.Success)
                {
                    GTrace.TraceE("[FCB][r][cache][failed]open cache file failed:" + CloudFilePath + "," + offset + "," + maxCount
                        + "," + SyncedOffset + "," + Size + "," + CloudSize + "," + result.StatusCode + "," + result.Reason);
                    return result;
                }
                lock (mLocalCacheFileLock)
                {
                    int count = maxCount;
                    if (count > SyncedOffset - offset)
                        count = (int)(SyncedOffset - offset);
                    return mCachedFile.ReadFile(out data, offset, count);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FCB][r][cache][ex]" + CloudFilePath + "," + offset + "," + maxCount + "," + SyncedOffset
                    + "," + Size + "," + CloudSize + "," + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        /// <summary>
        /// The first call opens the cloud file with this object as the data receiver, resets Size
        /// and CloudSize to the cloud total, and restarts SyncedOffset at 0 in the SYNCING state.
        /// It then waits until OnData has filled the requested range and reads that range from the
        /// local cache.
        /// </summary>
        private WOSRESULT ReadCloudCacheFile(out byte[] data, long offset, int maxCount)
        {
            WOSRESULT result = WOSRESULT.WR_SUCCESS;
            GTrace.TraceI("[FCB][r][cloud]" + CloudFilePath + ", offset:" + offset + ", max-read:" + maxCount
                + ", sycned:" + SyncedOffset + ", size:" + Size);
            data = null;

            lock (mLocalCacheFileLock)
            {
                if (mCloudFile == null)
                {
                    result = CloudFile.OpenCloudFile(CloudFilePath, out mCloudFile, this);
                    if (!result.Success)
                    {
                        GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + " failed to open," + result.mErrorCode + "," + result.Reason);
                        return result;
                    }
                    Size = (ulong)mCloudFile.TotalSize;
                    CloudSize = Size;
                    // The cache is refilled from the start, because OnData accepts only chunks
                    // that begin at SyncedOffset.
                    SyncedOffset = 0;
                    State = FCBState.FCB_STATE_SYNCING;
                }
            }

            // Limits the read to the cloud size. Example: Size 1000, offset 900 and maxCount 4096
            // give 100 bytes. An offset at or past the end gives a count of 0 or less, and so end
            // of file.
            int count = maxCount;
            if (count > (long)Size - offset)
                count = (int)((long)Size - offset);

            if (count <= 0)
            {
                result = WOSRESULT.WR_END_OF_FILE;
                GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + "[failed][sync]," + offset + "," + maxCount + "," + SyncedOffset
                    + "," + Size + "," + result.mErrorCode + "," + result.Reason);
                return result;
            }
            if (mCloudFile.SyncStatus == CloudFileSyncStatus.unknow)
            {
                result = new WOSRESULT(0xDEAD0094u, "Not open yet");
                GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + "[failed][bad status]," + offset + "," + maxCount + "," + SyncedOffset
                    + "," + Size + "," + result.mErrorCode + "," + result.Reason);
                return result;
            }

            // 60 polls of 500 ms give about 30 seconds for the download to pass offset + count
            // before the read times out.
            int timeoutSeconds = 30;
            for (int i = 0; i < timeoutSeconds * 2; i++)
            {
                lock (mLocalCacheFileLock)
                {
                    // The check runs under the same lock OnData uses to advance SyncedOffset.
                    if (SyncedOffset >= offset + count)
                        return ReadLocalCacheFile(out data, offset, count);
                }
                try
                {
                    Thread.Sleep(500);
                }
                catch (Exception)
                {
                }
            }

            result = new WOSRESULT(WOSRESULT.WR_CODE_TIMED_OUT, "Timed out");
            GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + "[failed][timeout]," + offset + "," + maxCount + "," + SyncedOffset
                + "," + Size + "," + result.mErrorCode + "," + result.Reason);
            return result;
        }

        /// <summary>
        /// Receives one downloaded chunk and appends it to the cache file, but only if it starts
        /// exactly at SyncedOffset. Other chunks are dropped. Example: with CloudSize 300, chunks
        /// at 0 (100 bytes) and then 100 (200 bytes) reach 300 and mark the entry CACHED. A
        /// repeated chunk at 0 is ignored. Exceptions are caught and only traced.
        /// </summary>
        public void OnData(long offset, byte[] data, int size)
        {
            // Captured before taking the lock so the trace can show how far the offset moved.
            long previousSynced = SyncedOffset;
            try
            {
                WOSRESULT result = OpenLocalFile();
                if (!result.Success)
                {
                    GTrace.TraceE("[FCB][cache]" + CloudFilePath + ", ondata, failed to open local" + offset + "," + size
                        + "," + SyncedOffset + "," + Size + "," + CloudSize + "," + result.StatusCode + "," + result.Reason);
                    return;
                }
                lock (mLocalCacheFileLock)
                {
                    if (offset != SyncedOffset)
                    {
                        GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",ondata,outbound offset:" + offset + ", synced:" + previousSynced
                            + "===>" + SyncedOffset + ", data:" + size + ", size:" + Size);
                        return;
                    }
                    int written = 0;
                    result = mCachedFile.WriteFile(out written, offset, data, size);
                    if (result.Success)
                        SyncedOffset += written;
                    // Completion is checked even when the write failed; in that case SyncedOffset
                    // is unchanged.
                    if (SyncedOffset == (long)CloudSize)
                    {
                        CacheTime = DateTime.Now;
                        State = FCBState.FCB_STATE_CACHED;
                        mCacheTimeUpdated = true;
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + "[readfull]synced:" + SyncedOffset + ", Size:" + Size
                            + ",cachetime:" + CacheTime.ToLocalTime().ToString());
                    }
                    else
                    {
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",ondata, offset:" + offset + ", synced:" + previousSynced
                            + "===>" + SyncedOffset + ", data:" + size + ", size:" + Size);
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FCB][cache]" + CloudFilePath + "," + offset + "," + SyncedOffset + "," + size + "," + ex.ToString());
            }
        }

        /// <summary>
        /// Works through the cases in order: a pending delete, folders, dirty files, renamed but
        /// unchanged entries, and finally the record written with Dirty reset to 0. Each case adds
        /// the changes it produces to the caller's list.
        /// </summary>
        private void CommitToCloud(List<FileChangeEntry> changes)
        {
            if (PendingDelete)
            {
                CommitDelete(changes);
                return;
            }

            if (IsFolder)
            {
                // A new real folder gets a MKDIR task and is marked CACHED, with its record
                // written here. The folder branch returns before the shared SyncOnClose at the
                // end.
                if (NewFile != 0 && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                {
                    GTrace.TraceI("[FCB][Close]" + CloudFilePath + ", create cloud folder");
                    SyncTaskMgr.AddSyncTask("MKDIR", CloudFilePath, "", "", 0);
                    State = FCBState.FCB_STATE_CACHED;
                    CacheTime = DateTime.Now;
                    long folderCacheTicks = CacheTime.ToUniversalTime().Ticks;
                    GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + ",created:" + SyncedOffset + ", Size:" + Size
                        + ",cachetime:" + CacheTime.ToLocalTime().ToString());
                    FileSysDB.SyncOnClose(CloudFilePath, SyncedOffset, Dirty, State, SyncedOffset, (long)Size, folderCacheTicks);
                }
                else
                {
                    GTrace.TraceI("[FCB][Close]" + CloudFilePath + ", newfolder=" + NewFile);
                }
                // A folder renamed during this open was already reported by Rename, so ADDED is
                // sent only for a new folder that still has no old path.
                if (string.IsNullOrEmpty(OldCloudFilePath) && NewFile != 0)
                {
                    if (!FileFilters.IsTempFile(CloudFilePath, IsFolder))
                        changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_ADDED, CloudFilePath, ChangeType, 0));
                }
                return;
            }

            if (Dirty != 0)
            {
                // The uploading flag is set and stored before any upload is queued, so it is
                // present even when no PUT follows.
                UpdateUploadingFlag(1);
                // All bytes are in the cache, so the local copy is complete and becomes CACHED.
                if (SyncedOffset == (long)Size)
                {
                    State = FCBState.FCB_STATE_CACHED;
                    CacheTime = DateTime.Now;
                    mCacheTimeUpdated = true;
                    GTrace.TraceI("[FCB][cache]" + CloudFilePath + "[dirty]synced:" + SyncedOffset + ", Size:" + Size
                        + ",cachetime:" + CacheTime.ToLocalTime().ToString());
                }
                if (!FileFilters.IsTempFile(CloudFilePath, IsFolder))
                {
                    // No PUT is queued while PendingCheckInMgr reports the path as checked out.
                    // The flags and change entries below are still produced.
                    if (!PendingCheckInMgr.isCheckedOut(CloudFilePath))
                    {
                        string cacheFile = LocalCachedFile.GetFileCacheForUpload(CloudFilePath);
                        if (!string.IsNullOrEmpty(cacheFile))
                        {
                            GTrace.TraceI("[FCB][Close][Dirty]" + CloudFilePath + ", State=" + State + ", SyncedOffset=" + SyncedOffset
                                + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", Size=" + Size);
                            // The upload carries the cache file path, the modified time in UTC
                            // universal sortable format, and the size.
                            SyncTaskMgr.AddSyncTask("PUT", CloudFilePath, cacheFile, LastModifyTime.ToUniversalTime().ToString("u"), (long)Size);
                        }
                        else
                        {
                            GTrace.TraceE("[FCB][Close][Dirty]" + CloudFilePath + ", State=" + State + ", SyncedOffset=" + SyncedOffset
                                + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", Size=" + Size + ", failed to get cache file");
                        }
                    }
                }
                // New content under a new name goes up as a full PUT, so the old name is deleted
                // rather than moved. If either name is temp, only the old database record is
                // removed.
                if (!string.IsNullOrEmpty(OldCloudFilePath))
                {
                    GTrace.TraceE("[FCB][Close][Dirty][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath);
                    if (!FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                    {
                        if (IsFolder)
                            SyncTaskMgr.AddSyncTask("DELETEFOLDER", OldCloudFilePath, "", "", 0);
                        else
                            SyncTaskMgr.AddSyncTask("DELETEFILE", OldCloudFilePath, "", "", 0);
                        changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_OLD_NAME, OldCloudFilePath, ChangeType, 0));
                        changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_NEW_NAME, CloudFilePath, ChangeType, OldCloudFilePath, 0));
                    }
                    else
                    {
                        FileSysDB.DeleteFileItem(OldCloudFilePath);
                    }
                }
                else if (NewFile != 0)
                {
                    if (!TempFile)
                        changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_ADDED, CloudFilePath, ChangeType, 0));
                }
                else
                {
                    if (!TempFile)
                        changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_MODIFIED, CloudFilePath, ChangeType, 0));
                }
            }
            else if (!string.IsNullOrEmpty(OldCloudFilePath))
            {
                if (!FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                {
                    GTrace.TraceE("[FCB][Close][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath + ", actul read");
                    FileSysDB.UpdateItemUploading(CloudFilePath, 1);
                    if (IsFolder)
                        SyncTaskMgr.AddSyncTask("MOVEFOLDER", CloudFilePath, OldCloudFilePath, "", 0);
                    else
                        SyncTaskMgr.AddSyncTask("MOVEFILE", CloudFilePath, OldCloudFilePath, "", 0);
                    changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_OLD_NAME, OldCloudFilePath, ChangeType, 0));
                    changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_NEW_NAME, CloudFilePath, ChangeType, OldCloudFilePath, 0));
                }
                else if (FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                {
                    GTrace.TraceE("[FCB][Close][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath + ", upload/create");
                    if (IsFolder)
                    {
                        SyncTaskMgr.AddSyncTask("MKDIR", CloudFilePath, OldCloudFilePath, "", 0);
                    }
                    else
                    {
                        UpdateUploadingFlag(1);
                        if (!PendingCheckInMgr.isCheckedOut(CloudFilePath))
                        {
                            string cacheFile = LocalCachedFile.GetFileCacheForUpload(CloudFilePath);
                            GTrace.TraceE("[FCB][Close][Renamed][upload]" + CloudFilePath + ", State=" + State + ", SyncedOffset=" + SyncedOffset
                                + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", Size=" + Size);
                            if (!string.IsNullOrEmpty(cacheFile))
                                SyncTaskMgr.AddSyncTask("PUT", CloudFilePath, cacheFile, LastModifyTime.ToUniversalTime().ToString("u"), (long)Size);
                        }
                    }
                    changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_ADDED, CloudFilePath, ChangeType, 0));
                }
                else
                {
                    GTrace.TraceE("[FCB][Close][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath + ", dummy");
                }
            }

            // Reached for every entry that is not a folder or a pending delete. Dirty is cleared
            // before the record is written, so a restored entry never comes back dirty.
            Dirty = 0;
            long cacheTicks = 0;
            // The cache time is written only if it changed during this open; otherwise 0 is
            // passed.
            if (mCacheTimeUpdated)
                cacheTicks = CacheTime.ToUniversalTime().Ticks;

            if (FileSysDB.SyncOnClose(CloudFilePath, SyncedOffset, Dirty, State, SyncedOffset, (long)Size, cacheTicks))
            {
                GTrace.TraceI("[FCB][Close]" + CloudFilePath + ", State=" + State + ", SyncedOffset=" + SyncedOffset
                    + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", Size=" + Size
                    + ", CacheTime:" + CacheTime.ToLocalTime().ToString());
            }
            else
            {
                GTrace.TraceE("[FCB][Close]" + CloudFilePath + ", State=" + State + ", SyncedOffset=" + SyncedOffset
                    + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", Size=" + Size + ", [Failed]");
            }
        }

        /// <summary>
        /// Deletes the cache file. An entry that never reached the cloud is removed only locally,
        /// and anything else gets a deleting mark and a cloud delete task. Example: Uploading 1
        /// with SyncedOffset 0 and Size 0 counts as local only. Checked-out files get neither a
        /// DELETEFILE task nor a REMOVED change.
        /// </summary>
        private void CommitDelete(List<FileChangeEntry> changes)
        {
            if (mCachedFile != null)
                mCachedFile.Delete();

            bool localOnly = FileFilters.IsTempFile(CloudFilePath, IsFolder) || NewFile != 0;
            // Local-only removal drops the record and leftover cache data, queues nothing, and
            // reports no change. Folders also go to SubTaskHandlers.OnDriveFolderRemoved.
            if (localOnly || (Uploading != 0 && SyncedOffset == 0 && Size == 0))
            {
                GTrace.TraceE("[FCB][Close][Pendingdelete]" + CloudFilePath + ",temp file, State=" + State + ", SyncedOffset=" + SyncedOffset
                    + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", new=" + NewFile + ", Size=" + Size);
                FileSysDB.DeleteFileItem(CloudFilePath);
                LocalCachedFile.removeCacheRemains(CloudFilePath);
                if (IsFolder)
                    SubTaskHandlers.OnDriveFolderRemoved(CloudFilePath);
                return;
            }

            GTrace.TraceE("[FCB][Close][Pendingdelete]" + CloudFilePath + ",cloud file, State=" + State + ", SyncedOffset=" + SyncedOffset
                + ", Uploading:" + Uploading + ", Dirty=" + Dirty + ", new=" + NewFile);
            FileSysDB.UpdateItemDeleting(CloudFilePath, 1);
            if (IsFolder)
            {
                SyncTaskMgr.AddSyncTask("DELETEFOLDER", CloudFilePath, "", "", 0);
            }
            else if (!PendingCheckInMgr.isCheckedOut(CloudFilePath))
            {
                SyncTaskMgr.AddSyncTask("DELETEFILE", CloudFilePath, "", "", 0);
            }
            if (!FileFilters.IsTempFile(CloudFilePath, IsFolder) && !PendingCheckInMgr.isCheckedOut(CloudFilePath))
                changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_REMOVED, CloudFilePath, ChangeType, 0));
        }

        /// <summary>
        /// Picks where a listing comes from, in this order: root timing, the list permission,
        /// unsaved local changes, a never-cached folder, an expired cache, the shared area, and
        /// finally the local cache. A successful cloud listing marks the folder CACHED and stores
        /// the new time.
        /// </summary>
        public WOSRESULT ListDir(out List<CloudFileInfo> contents)
        {
            // Only the exact path "/" takes this branch, with its own 30-minute timer kept in the
            // shared static field.
            if (CloudFilePath == "/")
            {
                // Example: a root listed 40 minutes ago is reloaded from the cloud. The timer is
                // reset only when that listing succeeds.
                if ((DateTime.Now - mRootCacheTime).TotalMinutes > 30)
                {
                    GTrace.TraceI("[FCB][List][root][ondemand]" + CloudFilePath);
                    WOSRESULT rootResult = ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.always_sync_from_cloud);
                    if (rootResult.Success)
                        mRootCacheTime = DateTime.Now;
                    return rootResult;
                }
                GTrace.TraceI("[FCB][List][root][localonly]" + CloudFilePath);
                return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.local_only);
            }

            if ((Permission & AccessRight.GLAD_PERM_LIST) != AccessRight.GLAD_PERM_LIST)
            {
                contents = null;
                GTrace.TraceE("[FCB][List]" + CloudFilePath + ", denined:" + Permission.ToString());
                return WOSRESULT.WR_ACCESS_DENINED;
            }

            // A folder with local changes or pending uploads is listed from the local database, so
            // a cloud listing does not hide entries that are not there yet.
            if (Dirty != 0 || Uploading != 0 || NewFile != 0)
            {
                GTrace.TraceI("[FCB][foldercache][List][CacheOnly]" + CloudFilePath + ", Dirty:" + Dirty
                    + ", Uploading:" + Uploading + ", NewFile:" + NewFile);
                return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.local_only);
            }

            if (State != FCBState.FCB_STATE_CACHED)
            {
                WOSRESULT result = ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.always_sync_from_cloud);
                if (result.Success)
                {
                    GTrace.TraceI("[FCB][foldercache[List][notcached]" + CloudFilePath + ", Success");
                    State = FCBState.FCB_STATE_CACHED;
                    CacheTime = DateTime.Now;
                    mCacheTimeUpdated = true;
                    GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + "[dir]synced:" + SyncedOffset + ", Size:" + Size
                        + ",cachetime:" + CacheTime.ToLocalTime().ToString());
                    // Folders hold no content, so offset and size are stored as 0 together with
                    // the new cache time.
                    FileSysDB.SyncOnClose(CloudFilePath, 0, Dirty, State, 0, 0, CacheTime.ToUniversalTime().Ticks);
                }
                else
                {
                    GTrace.TraceE("[FCB][foldercache][List][notcached]" + CloudFilePath + ", failed:" + result.mErrorCode + "," + result.Reason);
                }
                return result;
            }

            TimeSpan age = DateTime.Now - CacheTime;
            // Example: a CacheTime from 2 hours ago is 7200 seconds old, more than 3600, so the
            // listing is reloaded from the cloud.
            if (age.TotalSeconds > mDirCacheDurationSeconds)
            {
                WOSRESULT result = ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.always_sync_from_cloud);
                if (result.Success)
                {
                    GTrace.TraceI("[FCB][List][cacheexpired]" + CloudFilePath + ", success");
                    State = FCBState.FCB_STATE_CACHED;
                    CacheTime = DateTime.Now;
                    mCacheTimeUpdated = true;
                    GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + "[dirlisted]synced:" + SyncedOffset + ", Size:" + Size
                        + ",cachetime:" + CacheTime.ToLocalTime().ToString());
                    FileSysDB.SyncOnClose(CloudFilePath, 0, Dirty, State, 0, 0, CacheTime.ToUniversalTime().Ticks);
                }
                else
                {
                    GTrace.TraceE("[FCB][List][cacheexpired]" + CloudFilePath + ", failed:" + result.mErrorCode + "," + result.Reason);
                }
                return result;
            }

            // Paths under the shared area, with or without a leading slash, use on-demand sync
            // instead of local-only listing.
            if (CloudFilePath.StartsWith("/Files shared with me") || CloudFilePath.StartsWith("Files shared with me"))
            {
                GTrace.TraceI("[FCB][List][shared]" + CloudFilePath);
                return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.ondemand_sync);
            }

            GTrace.TraceI("[FCB][List][cached]" + CloudFilePath);
            return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.local_only);
        }
    }
}
