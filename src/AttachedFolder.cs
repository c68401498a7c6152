/*
 * Keeps one local folder paired with one cloud folder by turning changes on either side into named
 * sync tasks (PUT, MKDIR, DOWNLOAD, LOCALDELETE and others) for a DropSyncTaskMgr. Start computes
 * the path prefixes, creates the task manager, subscribes to cloud changes
 * (FileChangeManager.OnChanges) and local changes (FolderChangeMonitorMgr.OnChange), and starts a
 * worker thread. That thread runs a recursive initial merge scan when the status is unknown or
 * init_sync_scan. Stop reverses these steps, joins the worker, and drops the task manager. Tasks
 * offered while no task manager exists are refused. The pairing is saved as JSON under
 * "attached_folders", keyed by the cloud folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using user;

namespace PelleNex
{
    [DataContract(Namespace = "")]
    public class AttachedFolder : FileSystemChangeSubscriberInterface, FolderChangeSubscriberInterface
    {
        /// <summary>
        /// The status starts as unknown, so a new pairing gets an initial scan on its first Start.
        /// InitialScan replaces it and saves the result.
        /// </summary>
        AttachedFolderStatus mStatus = AttachedFolderStatus.unknown;
        string mLocalFolder = "";
        string mCloudFolder = "";

        private bool mEnd = false;
        /// <summary>
        /// Created in Start as an auto-reset event. Stop sets it just before joining the worker
        /// thread.
        /// </summary>
        private EventWaitHandle mNotifyEvent = null;
        private Thread mWorkerThread = null;
        /// <summary>
        /// This is the local folder with a trailing separator. OnChange drops any path that does
        /// not start with it, so for C:\Sync a change under C:\Sync2\x is ignored.
        /// </summary>
        private string mRootFilter = "";
        /// <summary>
        /// This is the cloud folder in the form "/name/". OnChanges filters cloud change paths with
        /// it, and GetLocalPath cuts its length off the front of a cloud path.
        /// </summary>
        private string mCloudRootFilter = "";
        LinkedFolderType mType;

        /// <summary>
        /// Separators in the local path are normalized to the platform's form: backslashes become
        /// slashes on OSX, and slashes become backslashes everywhere else. The path is then
        /// trimmed. The cloud folder is stored unchanged.
        /// </summary>
        public AttachedFolder(string lf, string cf, LinkedFolderType t)
        {
            if(ClientOSEnv.ClientEnvType == EnvOSType.OSX)
                LocalFolder = lf.Replace("\\", "/").Trim(); 
            else
                LocalFolder = lf.Replace("/", "\\").Trim();
            CloudFolder = cf; 
            Type = t;
        }

        [DataMember]
        [JsonProperty("st")]
        public AttachedFolderStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }
        [DataMember]
        [JsonProperty("cf")]
        public string CloudFolder
        {
            get { return mCloudFolder; }
            set { mCloudFolder = value; }
        }
        [DataMember]
        [JsonProperty("lf")]
        public string LocalFolder
        {
            get { return mLocalFolder; }
            set { mLocalFolder = value; }
        }

        [DataMember]
        [JsonProperty("type")]
        public LinkedFolderType Type
        {
            get { return mType; }
            set { mType = value; }
        }
        /// <summary>
        /// Guarded by lock(this) in Start and Stop, so repeated calls to either one return early
        /// and do no second setup or teardown.
        /// </summary>
        private bool mStarted = false;

        
        public void Start()
        {
            try
            {
                // Only the flag check is inside the lock. The rest of the setup runs unlocked
                // after the flag is set.
                lock (this)
                {
                    if (mStarted)
                    {
                        GTrace.TraceI("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + Status + "]alreayd Start");
                        return;
                    }
                    mStarted = true;
                }
                GTrace.TraceI("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + Status + "]Start");

                // to process the LocalMonitor delegate events;

                if (LocalFolder.EndsWith(LocalOSFileSys.PathSeperator))
                    mRootFilter = LocalFolder;
                else
                    mRootFilter = LocalFolder + LocalOSFileSys.PathSeperator;
                // For example, CloudFolder "docs" and CloudFolder "docs/" both give "/docs/".
                if (CloudFolder.EndsWith("/"))
                    mCloudRootFilter = "/" + CloudFolder;
                else
                    mCloudRootFilter = "/" + CloudFolder + "/";

                // The task manager is created before either subscription. AddSyncTask returns
                // false while mTaskMgr is null, so events that arrive right after subscribing can
                // already be queued.
                mTaskMgr = new DropSyncTaskMgr();

                // subscribe cloud changes from ChangeMonitor
                FileChangeManager.Subscribe(this);

                // subscribe FolderChangeMonitor in case it timed out
                FolderChangeMonitorMgr.SubscribeToFolderChange(LocalFolder, this);
                // start worker thread
                mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
                // The worker runs WorkerFunc, which performs the initial scan when needed and then
                // clears mWorkerThread.
                ThreadStart t = new ThreadStart(WorkerFunc);
                mWorkerThread = new Thread(t);
                mWorkerThread.Start();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The order matters. The folder first unsubscribes from both change sources so no new
        /// events arrive. It then joins the worker so that a running initial scan finishes queuing
        /// its tasks. Only after that are the task manager's monitor stopped and the field cleared.
        /// </summary>
        public void Stop()
        {

            lock (this)
            {
                if (!mStarted)
                {
                    GTrace.TraceI("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + Status + "]no started");
                    return;
                }
                mStarted = false;
            }
            mEnd = true;

            FolderChangeMonitorMgr.UnsubscribeFolderChange(this);
            FileChangeManager.Unsubscribe(this);
            GTrace.TraceI("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + Status + "]Stop");

            // The field is copied to a local variable because the worker sets mWorkerThread to
            // null when it finishes. Once the worker has already ended, there is nothing to join.
            Thread worker = mWorkerThread;
            if (worker != null)
            {
                mNotifyEvent.Set();

                // wait till its done with init sync  
                worker.Join();
            }

            if (mTaskMgr != null)
            {
                mTaskMgr.StopMonitor();
                mTaskMgr = null;
            }
        }

        /// <summary>
        /// Removes the saved entry keyed by the cloud folder and always reports success.
        /// </summary>
        public bool Delete()
        {
            CSSettings.DeleteUserSetting(mCloudFolder, "attached_folders");            
            return true;
        }

        public bool Save()
        {
            string jsn = GetString();
            // The cloud folder is the key. Saving the same pairing again updates the existing
            // entry.
            return CSSettings.AddOrUpdateUserSetting(mCloudFolder, jsn, "attached_folders");
        }

        public static AttachedFolder FromString(string s)
        {
            return FromString<AttachedFolder>(s);
        }

        /// <summary>
        /// DefaultValueHandling.Ignore leaves out properties that still hold their default value.
        /// JSON longer than 5000 characters is compressed and marked with a "GZIP" prefix, which
        /// FromString recognizes.
        /// </summary>
        public string GetString()
        {
            string jsn = JsonConvert.SerializeObject(this, Formatting.Indented,
                new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
            if (jsn.Length > 5000)
                jsn = "GZIP" + StringCompressor.ZipToString(jsn);
            return jsn;
        }

        public static T FromString<T>(string s)
        {
            // Removes the 4-character "GZIP" marker before unzipping. Unmarked strings are parsed
            // as plain JSON.
            if (s.StartsWith("GZIP"))
                s = StringCompressor.UnzipFromString(s.Substring(4));
            return JsonConvert.DeserializeObject<T>(s);
        }

        DropSyncTaskMgr mTaskMgr = null;
        /// <summary>
        /// Builds a Pending SubTask stamped with the current local time and hands it to the task
        /// manager. It returns false when the folder is not started. The meaning of each parameter
        /// depends on the task: for PUT, Para1 is the cloud path, Para2 is the local path and Size
        /// is the file length.
        /// </summary>
        public bool AddSyncTask(string TaskName, string Para1, string Para2="", string Para3="", long Size = 0)
        {
            if (mTaskMgr == null)
                return false;
            SubTask t = new SubTask();
            t.TaskName = TaskName;
            t.Para1 = Para1;
            t.Para2 = Para2;
            t.Para3 = Para3;           
            t.TotalSize = Size;
            t.CreateTime = DateTime.Now;
            t.TaskState = TaskState.Pending;
            t.Reason = "";

            return mTaskMgr.AddSyncTask(t);
        }
        /// <summary>
        /// Calls Flush on the task manager. It does nothing when the folder is not started.
        /// </summary>
        public void FlushTask()
        {
            if (mTaskMgr == null)
                return;
            mTaskMgr.Flush();
        }

        private void WorkerFunc()
        {
            // Only the unknown and init_sync_scan statuses lead to a scan. on_demand_sync and
            // init_sync_scan_failed, as saved by InitialScan, are not scanned again here.
            if (Status == AttachedFolderStatus.init_sync_scan || Status == AttachedFolderStatus.unknown)
                InitialScan();
            mWorkerThread = null;
        }

        private void InitialScan()
        {
            try
            {
                // scan the local folder for the initial sync
                Result ret = MergeScanLocalStorage(LocalFolder, CloudFolder);
                // A null result or an unsuccessful one marks the pairing as init_sync_scan_failed.
                // Either way the new status is saved, so the next Start follows it.
                if (ret == null || !ret.Success)
                {
                    Status = AttachedFolderStatus.init_sync_scan_failed;                    
                    GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "] init Scan failed");
                }
                else
                {
                    Status = AttachedFolderStatus.on_demand_sync;
                    GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "] init Scan done");
                }

                Save();
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[AttachedFolder][" + CloudFolder  + "]", ex);
            }
            
        }

        // read cloud side into mem, scan all local items
        private Result MergeScanLocalStorage(string LocalBase, string CloudBase)
        {
            // Merges one cloud folder with one local folder and recurses into matching subfolders.
            // It lists the cloud folder and indexes its children by name. Each local entry then
            // matches and removes a cloud entry, or becomes an upload (PUT, or MKDIR plus a full
            // local scan). The cloud entries left afterwards exist only in the cloud and are
            // downloaded. Files present on both sides get no task. The first failure from any
            // recursion is returned at once.
            Result ret = new Result();
            
            List<CloudFileInfo> children = null;
            // CloudBase has no leading slash, for example "docs/sub", so one is added before
            // listing.
            WOSRESULT rslt = CloudFileSystem.SyncFolderList(out children, "/" + CloudBase, false);
            if (!rslt.Success)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + LocalBase + "]check cloud failed");
                ret.Reason = "Failed to load cloud folder:" + rslt.Reason;
                return ret;
            }

            // Without a cloud listing, the whole local folder is uploaded as new.
            if (children == null)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + LocalBase + "]no cloud content, local only");
                return ScanLocalStorage(LocalBase, CloudBase);
            }

            // a list of remote content which are not found yet.
            Dictionary<string, CloudFileInfo> CloudItems = new Dictionary<string, CloudFileInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (CloudFileInfo child in children)
            {
                try
                {
                    GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "][" + LocalBase + "]add cloud:" + child.RecordName);
                    // Add throws on a repeated name. The catch keeps the first entry and carries
                    // on.
                    CloudItems.Add(child.RecordName, child);
                }
                catch (Exception ex)
                {   
                }
            }
            // scanning the local storage
            // scans a local folder and remove items or merge with CloudItems
            DirResult r = ClientOSEnv.LocalListDir(LocalBase);
            // A null listing is handed back to the caller, which treats null as failure.
            if (r == null)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + LocalBase + "]MergeScanLocalStorage failed");
                return r;
            }

            if (!r.Success)
            {
                // A missing local folder counts as empty. Every cloud child then stays unmatched
                // and is downloaded.
                if (r.Reason == FAILED_REASON.DIR_NOT_FOUND.ToString())
                {
                    r.Contents = new List<FileNode>();
                }
                else
                {
                    GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "][" + LocalBase + "]MergeScanLocalStorage failed:" + r.Reason);
                    return r;
                }
            }

            foreach (FileNode node in r.Contents)
            {
                string LocalPath = LocalBase + LocalOSFileSys.PathSeperator + node.Key;
                if (FileFilters.IsTempFile(LocalPath, node.IsFolder))
                    continue;

                string CloudPath = CloudBase + "/" + node.Key;
                if (node.IsFolder)
                {
                    // This lookup uses the same name comparison that ignores case, so a local
                    // folder can match a cloud folder whose name differs only in case.
                    if (CloudItems.ContainsKey(node.Key))
                    {
                        // matched both on local and cloud
                        try
                        {
                            CloudItems.Remove(node.Key);                           
                        }
                        catch (Exception ex)
                        {
                        }
                        Result ret2 = MergeScanLocalStorage(LocalPath, CloudPath);
                        if (ret2 == null || !ret2.Success)
                            return ret2;
                    }
                    else
                    {
                        // local new folder, scan it and add to scan task
                        AddSyncTask("MKDIR", CloudPath, "", "");
                        Result ret2 = ScanLocalStorage(LocalPath, CloudPath);
                        if (ret2 == null || !ret2.Success)
                            return ret2;
                    }
                }
                else
                {
                    if (!CloudItems.ContainsKey(node.Key))
                    {
                        // local new file, create upload task
                        AddSyncTask("PUT", CloudPath,LocalPath, "", node.Size);
                    }
                    else
                    {
                        // file found locally and on remote, remote shall be reloaded.
                        try
                        {
                            CloudItems.Remove(node.Key);
                        }
                        catch (Exception ex)
                        {                           
                        }
                    }
                }
            }
            // Uploads and folder creations from the local pass are flushed before the cloud-only
            // pass starts.
            FlushTask();

            // for items on remote but not found on local scan, need to down load
            foreach (CloudFileInfo child in CloudItems.Values)
            {
                // With LocalBase C:\Sync, CloudBase docs and RecordName a.txt, the local path is
                // C:\Sync\a.txt and the cloud path is docs/a.txt.
                string LocalPath = LocalBase + LocalOSFileSys.PathSeperator + child.RecordName;
                string CloudPath = CloudBase + "/" + child.RecordName;
                if (child.IsFolder)
                {
                    GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "][" + LocalBase + "]cloud only folder:" + child.RecordName);
                    // A cloud-only folder is created locally and downloaded in full. The tasks it
                    // queues are flushed together with this loop's tasks below.
                    Result ret2 = ScanCloudStorage(LocalPath, CloudPath);
                    if (ret2 == null || !ret2.Success)
                    {
                        GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "][" + LocalBase + "]failed to scan:" + child.RecordName);
                        return ret2;
                    }
                }
                else
                {
                    AddSyncTask("DOWNLOAD", CloudPath, LocalPath, "", (long)child.Size);
                }
            }

            FlushTask();
            ret.Success = true;
            return ret;
        }

        // scan all local items
        private Result ScanLocalStorage(string LocalBase, string CloudBase)
        {            
            // scans a local folder
            DirResult r = ClientOSEnv.LocalListDir(LocalBase);
            // Uploads a whole local subtree. First every non-temporary file in this folder is
            // queued as PUT and flushed. Then each subfolder gets an MKDIR and is scanned
            // recursively, so a folder's files are queued before its subfolders' contents. A null
            // listing is returned as it is.
            if (r == null)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "][" + LocalBase + "]Scan failed");
                return r;
            }

            if (!r.Success)
            {
                // A missing folder counts as success with nothing queued. Any other listing
                // failure is returned as failure.
                if (r.Reason == FAILED_REASON.DIR_NOT_FOUND.ToString())
                {
                    r.Success = true;
                }
                else
                {
                    GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "][" + LocalBase + "]Scan failed:" + r.Reason);
                }
                return r;
            }

            // An empty folder is also a success with no tasks.
            if (r.Contents == null || r.Contents.Count == 0)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder  + "][" + LocalFolder + "][" + LocalBase + "]empty folder");
                r.Success = true;
                return r;
            }

            // add all files
            foreach (FileNode node in r.Contents)
            {
                string LocalPath = LocalBase + LocalOSFileSys.PathSeperator + node.Key;
                if (FileFilters.IsTempFile(LocalPath, node.IsFolder))
                    continue;
                string CloudPath = CloudBase + "/" + node.Key;
                if (!node.IsFolder)
                {
                    AddSyncTask("PUT", CloudPath, LocalPath, "", node.Size);
                }
            }
            FlushTask();
            // add all folders
            foreach (FileNode node in r.Contents)
            {
                string LocalPath = LocalBase + LocalOSFileSys.PathSeperator + node.Key;
                if (FileFilters.IsTempFile(LocalPath, node.IsFolder))
                    continue;
                string CloudPath = CloudBase + "/" + node.Key;
                if (node.IsFolder)
                {
                    AddSyncTask("MKDIR", CloudPath, "", "");
                    // The first subfolder that fails stops the scan, and its result is returned.
                    Result ret = ScanLocalStorage(LocalPath, CloudPath);                    
                    if (ret == null || !ret.Success)
                        return ret;
                }
            }
            
            // The listing result itself is returned as the Result, with Success already true here.
            return r;
        }

        // scan all cloud items
        private Result ScanCloudStorage(string LocalBase, string CloudBase)
        {               
            // Creates the local folder first, then lists the cloud folder. Each file is queued as
            // DOWNLOAD and each subfolder is handled recursively. This method never calls
            // FlushTask; MergeScanLocalStorage flushes once its cloud-only loop is done.
            Result ret = new Result();
            LocalOSFileSys.EnsureLocalDirExists(LocalBase, false);
            // check the cloud side
            List<CloudFileInfo> children = null;
            WOSRESULT rslt = CloudFileSystem.SyncFolderList(out children, "/" + CloudBase, false);
            if (!rslt.Success)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][" + LocalFolder + "][" + LocalBase + "]ScanCloudStorage failed");
                ret.Reason = "Failed to scan cloud folder:" + rslt.Reason;
                return ret;
            }
            foreach (CloudFileInfo child in children)
            {
                string LocalPath = LocalBase + LocalOSFileSys.PathSeperator + child.RecordName;
                string CloudPath = CloudBase + "/" + child.RecordName;
                if (child.IsFolder)
                {
                    Result ret2 = ScanCloudStorage(LocalPath, CloudPath);                   
                    if (ret2 == null || !ret2.Success)
                        return ret2;
                }
                else
                {
                    AddSyncTask("DOWNLOAD", CloudPath, LocalPath,"", (long)child.Size);
                }
            }           
            ret.Success = true;
            return ret;
        }

        // from FileChangeManager
        public void OnChanges(List<FileChangeEntry> changes)
        {
            // Handles a batch of cloud changes. Entries outside this pairing are skipped. The
            // others are dispatched by action and, where it matters, by entry type. FlushTask runs
            // once after the whole batch.
            foreach (FileChangeEntry fce in changes)
            {
                // With the filter "/docs/", "/docs/a.txt" passes, while "/docsold/a.txt" and
                // "/docs" do not.
                if (!fce.FullPath.StartsWith(mCloudRootFilter))
                {
                    GTrace.TraceE("[AttachedFolder][CloudChange][" + CloudFolder + "]" + fce.Action + "," + fce.FullPath + ", not mychange:" + mCloudRootFilter);
                    continue;
                }

                if (fce.Action == FileChangeAction.FILE_ACTION_MODIFIED)
                    OnCloudFileModified(fce);
                else if (fce.Action == FileChangeAction.FILE_ACTION_REMOVED)
                {
                    if (fce.Type == ChangeEntryType.file)
                        OnCloudFileDeleted(fce);
                    else
                        OnCloudFolderDeleted(fce);
                }
                else if (fce.Action == FileChangeAction.FILE_ACTION_ADDED)
                {
                    // An added cloud file is handled the same way as a modified one: it is
                    // downloaded if no newer local change exists.
                    if (fce.Type == ChangeEntryType.file)
                            OnCloudFileModified(fce);                        
                    else
                        OnCloudFolderCreated(fce);
                }
                else if (fce.Action == FileChangeAction.FILE_ACTION_RENAMED_NEW_NAME)
                {
                    // A rename's new-name entry can carry a folder-level move or copy of contents.
                    // Those get their own local tasks; everything else is a plain rename.
                    if (fce.CloudAction == CloudChangeAction.movefolderfiles)
                        OnCloudMoveFolderFiles(fce);
                    else if (fce.CloudAction == CloudChangeAction.copyfolderfiles)
                    {
                        OnCloudCopyFolderFiles(fce);
                    }
                    else
                    {
                        OnCloudRenamed(fce);
                    }
                }
                else
                {
                    GTrace.AuditW("[AttachedFolder][CloudChange][" + CloudFolder + "]" + fce.Action + "," + fce.FullPath);
                }

            }
            FlushTask();
        }

        /// <summary>
        /// The ticks become a DateTime of unspecified kind. It is converted to UTC as if it were
        /// local time and then back to local time, which normally gives the same clock time. That
        /// time is formatted with the current culture and used only in log text.
        /// </summary>
        string GetTicksTimeString(long ticks)
        {
            DateTime dt = new DateTime(ticks);
            DateTime dtUniversal = dt.ToUniversalTime();
            dtUniversal = dtUniversal.ToLocalTime();
            return dtUniversal.ToString();
        }
        private void OnCloudFileModified(FileChangeEntry fce)
        {
            // Queues a DOWNLOAD with the cloud path as Para1, the local path as Para2, and no
            // size, unless RecentItemsTable reports a newer entry for this path.
            string LocalPath = GetLocalPath(fce.FullPath);
            RecentChangeItem r = RecentItemsTable.GetFileLastChange(fce.FullPath, fce.ChangeId);
            if (r != null)
            {
                // not the newest chagne, skip
                GTrace.AuditW("[AttachedFolder][handle][" + CloudFolder + "][CloudUpdate]" + fce.FullPath + "==>" + LocalPath  + ", local newer:" + GetTicksTimeString(fce.ChangeId) + "," + GetTicksTimeString(r.ChangeId));
            }
            else
            {
                GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudUpdate]" + fce.FullPath + "==>" + LocalPath + "," + GetTicksTimeString(fce.ChangeId));
                AddSyncTask("DOWNLOAD", fce.FullPath, LocalPath);
            }
        }
        private void OnCloudFileDeleted(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            RecentChangeItem r = RecentItemsTable.GetFileLastChange(fce.FullPath, fce.ChangeId);
            if (r != null)
            {
                // not the newest chagne, skip
                GTrace.AuditW("[AttachedFolder][handle][" + CloudFolder + "][CloudDeleteFile]" + fce.FullPath + "," + LocalPath + ", local newer:" + GetTicksTimeString(fce.ChangeId) + "," + GetTicksTimeString(r.ChangeId));
            }
            else
            {
                GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudDeleteFile]" + fce.FullPath + "," + LocalPath);
                // Deletes the local copy, unless a newer change for this path has been recorded.
                AddSyncTask("LOCALDELETE", LocalPath, ",");
            }
        }
        private void OnCloudFolderDeleted(FileChangeEntry fce)
        {
            // Folder deletions skip the recent-change check that file deletions make, and are
            // always queued.
            string LocalPath = GetLocalPath(fce.FullPath);
            GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudDeleteFolder]" + fce.FullPath + "," + LocalPath);
            AddSyncTask("LOCALDELETEFOLDER", LocalPath, ",");
        }
        private void OnCloudFolderCreated(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            RecentChangeItem r = RecentItemsTable.GetFileLastChange(fce.FullPath, fce.ChangeId);
            if (r != null)
            {
                // not the newest chagne (the echo of this client's own MKDIR or move), skip
                GTrace.AuditW("[AttachedFolder][handle][" + CloudFolder + "][CloudCreateFolder]" + fce.FullPath + "," + LocalPath + ", local newer:" + GetTicksTimeString(fce.ChangeId) + "," + GetTicksTimeString(r.ChangeId));
                return;
            }
            GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudCreateFolder]" + fce.FullPath + "," + LocalPath);
            // The local folder is created only when no newer recorded change exists for the path.
            AddSyncTask("LOCALCREATEFOLDER", LocalPath);
        }
        // the new path
        private void OnCloudMoveFolderFiles(FileChangeEntry fce)
        {
            // Both cloud paths are mapped to local paths. GetLocalPath returns null for an empty
            // OldPath.
            string NewLocalPath = GetLocalPath(fce.FullPath);
            string OldLocalPath = GetLocalPath(fce.OldPath);
            GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudMoveFolderFiles]" + OldLocalPath + "===>" + NewLocalPath);
            AddSyncTask("LOCALMOVEFOLDERFILES", NewLocalPath, OldLocalPath);

        }

        private void OnCloudCopyFolderFiles(FileChangeEntry fce)
        {
            string NewLocalPath = GetLocalPath(fce.FullPath);
            string OldLocalPath = GetLocalPath(fce.OldPath);
            GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudCopyFolderFiles]" + OldLocalPath + "===>" + NewLocalPath);
            // The new local path comes before the old one, the same order as the move task.
            AddSyncTask("LOCALCOPYFOLDERFILES", NewLocalPath, OldLocalPath);
        }

        private void OnCloudRenamed(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            string OldLocalPath = GetLocalPath(fce.OldPath);
            // Whether the entry is a folder is read from the old local path, so that path must
            // still exist. If it does not, GetAttributes throws, the exception is logged, and no
            // task is queued.
            try
            {
                FileAttributes attr = File.GetAttributes(OldLocalPath);
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudRenameFolder]" + OldLocalPath + "===>" + LocalPath);
                    // Folder renames are queued without the recent-change check that file renames
                    // make.
                    AddSyncTask("LOCALRENAMEFOLDER", LocalPath, OldLocalPath);
                }
                else
                {
                    RecentChangeItem r = RecentItemsTable.GetFileLastChange(fce.FullPath, fce.ChangeId);
                    if (r != null)
                    {
                        // not the newest chagne, skip
                        GTrace.AuditW("[AttachedFolder][handle][" + CloudFolder + "][CloudRenameFile]" + OldLocalPath + "===>" + LocalPath + ", local newer:" + GetTicksTimeString(fce.ChangeId) + "," + GetTicksTimeString(r.ChangeId));
                    }
                    else
                    {
                        GTrace.AuditI("[AttachedFolder][handle][" + CloudFolder + "][CloudRenameFile]" + OldLocalPath + "===>" + LocalPath);
                        AddSyncTask("LOCALRENAMEFILE", LocalPath, OldLocalPath);
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][handle][" + CloudFolder + "][CloudRename]" + OldLocalPath + "===>" + LocalPath + "," + ex.ToString());
            }
        }

        private string GetLocalPath(string CloudPath)
        {
            // A null or empty cloud path gives null.
            if (string.IsNullOrEmpty(CloudPath))
                return null;
            // folder path has to end with '/'
            string filename = CloudPath.Substring(mCloudRootFilter.Length);
            // A path equal to the filter itself maps to the root of the local folder.
            if (string.IsNullOrEmpty(filename))
                return LocalFolder;

            return LocalFolder + LocalOSFileSys.PathSeperator + filename;
        }

        #region FolderChangeSubscriberInterface

        public string MonitorRootFolder { get { return LocalFolder; } }
        public void OnChange(WatcherChangeTypes type, string ChangeTarget, string OldTarget)
        {
            // Local events outside LocalFolder plus its trailing separator are ignored. Change
            // types without a case here are dropped silently.
            if (!ChangeTarget.StartsWith(mRootFilter))
                return;

            GTrace.TraceI("[AttachedFolder][" + LocalFolder + "][LocalChange]" + type + "," + ChangeTarget);

            switch (type)
            {
                case WatcherChangeTypes.Created:
                    OnAdd(ChangeTarget);
                    break;
                case WatcherChangeTypes.Changed:
                    OnChanged(ChangeTarget);
                    break;
                case WatcherChangeTypes.Deleted:
                    OnDeleted(ChangeTarget);
                    break;
                case WatcherChangeTypes.Renamed:
                    OnRenamed(ChangeTarget, OldTarget);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Temporary files are filtered here by their local path. The attributes then decide
        /// between folder and file. If the item is already gone when the event is handled,
        /// GetAttributes throws and the event is only logged.
        /// </summary>
        private void OnAdd(string Target)
        {
            try
            {
                if (FileFilters.IsTempFile(Target, false))
                {
                    GTrace.TraceW("[AttachedFolder][change][" + CloudFolder + "][add]" + Target + ", temp");
                    return;
                }

                // get the file object
                FileAttributes attr = File.GetAttributes(Target);
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    OnAddFolder(Target);
                }
                else
                {
                    OnAddFile(Target);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][add]" + Target + ", ex:" + ex.ToString());
            }
        }
        private void OnAddFolder(string Target)
        {
            try
            {
                string CloudPath = GetCloudPath(Target);
                GTrace.AuditI("[AttachedFolder][" + CloudFolder + "][change][addfolder]" + CloudPath + "," + Target);
                // Only the cloud path is needed for MKDIR. The folder's contents get their own add
                // events.
                AddSyncTask("MKDIR", CloudPath);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][change][addfolder]" + Target + ", ex:" + ex.ToString());
            }
        }
        private void OnAddFile(string Target)
        {
            try
            {
                string CloudPath = GetCloudPath(Target);   
                // The file length is read when the event is handled, not when the change happened.
                FileInfo fi = new FileInfo(Target);
                GTrace.AuditI("[AttachedFolder][" + CloudFolder + "][change][addfile]" + CloudPath + "," + Target + "," + fi.Length);            
                AddSyncTask("PUT", CloudPath, Target, "", fi.Length);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][change][addfile]" + Target + ",ex:" + e.ToString());
            }
        }
        private void OnChanged(string Target)
        {
            try
            {
                string CloudPath = GetCloudPath(Target);
                // Here, unlike OnAdd, the temporary-file check runs on the mapped cloud path.
                if (FileFilters.IsTempFile(CloudPath, false))
                {
                    GTrace.TraceW("[AttachedFolder][" + CloudFolder + "][change][update]" +CloudPath+ "," +Target + ", temp");
                    return;
                }
                // If the target no longer exists, reading Length throws, and the event is only
                // traced at info level.
                FileInfo fi = new FileInfo(Target);
                GTrace.AuditI("[AttachedFolder][" + CloudFolder + "][change][update]" + CloudPath + "," + Target + "," + fi.Length);
                AddSyncTask("PUT", CloudPath, Target, "",fi.Length);
            }
            catch (Exception e)
            {
                GTrace.TraceI("[AttachedFolder][" + CloudFolder + "][change][update]" + Target + ", ex:" + e.ToString());
            }
        }
        /// <summary>
        /// The local item is already gone, so the cloud metadata decides between DELETEFOLDER and
        /// DELETEFILE. An item the cloud does not know about gets no task.
        /// </summary>
        private void OnDeleted(string Target)
        {
            try
            {
                string CloudPath = GetCloudPath(Target);
                if (FileFilters.IsTempFile(CloudPath, false))
                {
                    GTrace.TraceW("[AttachedFolder][" + CloudFolder + "][change]delete  :" + CloudPath + "," + Target + ", temp");
                    return;
                }

                CloudFileInfo cf = GetFileInfo(CloudPath);
                if (cf == null)
                {
                    GTrace.AuditW("[AttachedFolder][" + CloudFolder + "][change]delete  :" + CloudPath + "," + Target + ", not found");
                    return;
                }

                GTrace.AuditI("[AttachedFolder][" + CloudFolder + "][change]delete:" + CloudPath + "," + Target);
                if (cf.IsFolder)
                    AddSyncTask("DELETEFOLDER", CloudPath);
                else
                    AddSyncTask("DELETEFILE", CloudPath);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][change]delete:" + Target + ", ex:" + e.ToString());
            }
        }
        private void OnRenamed(string Target, string OldTarget)
        {
            try
            {
                string CloudPath = GetCloudPath(Target);
                string OldCloudPath = GetCloudPath(OldTarget);

                // The attributes come from the new local path, which exists after the rename.
                FileAttributes attr = File.GetAttributes(Target);
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    // check file filter
                    if (FileFilters.IsTempFile(CloudPath, true) || FileFilters.IsTempFile(OldCloudPath, true))
                    {
                        GTrace.TraceW("[AttachedFolder][" + CloudFolder + "][change][renamefolder]" + OldCloudPath + "===>" + CloudPath + ", temp");
                    }
                    else
                    {
                        GTrace.AuditI("[AttachedFolder][" + CloudFolder + "][change][renamefolder]" + OldCloudPath + "===>" + CloudPath);
                        AddSyncTask("MOVEFOLDER", CloudPath, OldCloudPath);
                    }
                }
                else
                {
                    if (FileFilters.IsTempFile(CloudPath, false) || FileFilters.IsTempFile(OldCloudPath, false))
                    {
                        GTrace.TraceW("[AttachedFolder][" + CloudFolder + "][change][renamefile]" + OldCloudPath + "===>" + CloudPath + ", temp");
                    }
                    else
                    {
                        GTrace.AuditI("[AttachedFolder][" + CloudFolder + "][change][renamefile]" + OldCloudPath + "===>" + CloudPath);
                        // The move gets the new cloud path, the old cloud path, and the new local
                        // path as Para3.
                        AddSyncTask("MOVEFILE", CloudPath, OldCloudPath, Target);
                    }
                 }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[AttachedFolder][" + CloudFolder + "][change][rename]" + OldTarget + "===>" + Target);
            }
        }

        /// <summary>
        /// Assumes LocalPath starts with LocalFolder. For example, with LocalFolder C:\Sync,
        /// separator \ and CloudFolder docs, the local path C:\Sync\sub\a.txt becomes /sub/a.txt,
        /// then docs/sub/a.txt, and finally /docs/sub/a.txt.
        /// </summary>
        private string GetCloudPath(string LocalPath)
        {
            string cloudpath = LocalPath.Substring(LocalFolder.Length).Replace(LocalOSFileSys.PathSeperator, "/");
            if (cloudpath.StartsWith("/")) 
                cloudpath = CloudFolder + cloudpath;
            else
                cloudpath = CloudFolder + "/" + cloudpath;
            
            // The result always starts with a single added "/" when the cloud folder had none.
            if (cloudpath.StartsWith("/"))
            return cloudpath;
            else
            return "/" + cloudpath;
        }

        #endregion  // FolderChangeSubscriberInterface

        public CloudFileInfo GetFileInfo(string fullPath)
        {
            // Tries the local database first. On a miss, it syncs the listing of the item's
            // container and looks again, so the result is null only if the item is still unknown
            // after that refresh.
            CloudFileInfo cf = FileSysDB.GetCloudFileInfo(fullPath, false);
            if (cf != null)
                return cf;

            // make sure its sync’ed.
            string container = user.CloudPath.GetContainer(fullPath);
            List<CloudFileInfo> children;
            CloudFileSystem.SyncFolderList(out children, container, true);
            return FileSysDB.GetCloudFileInfo(fullPath, false);            
        }

    }
}
