using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using user;
using System.Threading;
namespace PelleNex
{
    //change manager will notify the change to all subscribers
    public class FileChangeManager
    {
        Thread mMonitorThread = null;
        long LastFileChangeIndex = 0;
        private static FileChangeManager mFCMgr = null;
        private EventWaitHandle mWaitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        List<FileSystemChangeSubscriberInterface> mChangeSubscribers = new List<FileSystemChangeSubscriberInterface>();
        int mMonitorInterval = 15*1000;
        DateTime mLastChangeTime = DateTime.Now.AddYears(-1);
        bool mEnd = false;
        Dictionary<string, FileChangeLogEntryHandler> mHandlerMap = new Dictionary<string,FileChangeLogEntryHandler>(StringComparer.OrdinalIgnoreCase);
        protected void InitializeHandlerMap()
        {
            mHandlerMap.Add("dummy", new FileChangeLogEntryHandler(HandleDummyChangeEntry));
            mHandlerMap.Add("deleteuser", new FileChangeLogEntryHandler(HandleDeleteUser));
            mHandlerMap.Add("cmdchannel", new FileChangeLogEntryHandler(HandleOpenCommandChannel));
            mHandlerMap.Add("linked_folder_added", new FileChangeLogEntryHandler(HandleLinkFolderAdded));
            mHandlerMap.Add("linked_folder_removed", new FileChangeLogEntryHandler(HandleLinkFolderRemove));
            mHandlerMap.Add("wipe", new FileChangeLogEntryHandler(HandleWipeDevice));
            mHandlerMap.Add("deletefile", new FileChangeLogEntryHandler(HandleDeleteFile));
            mHandlerMap.Add("deletefolder", new FileChangeLogEntryHandler(HandleDeleteFolder));
            mHandlerMap.Add("createdir", new FileChangeLogEntryHandler(HandleCreateFolder));
            mHandlerMap.Add("rename", new FileChangeLogEntryHandler(HandleRename));
            mHandlerMap.Add("setperm", new FileChangeLogEntryHandler(HandleSetPerm));
            mHandlerMap.Add("movefile", new FileChangeLogEntryHandler(HandleMoveFile));
            mHandlerMap.Add("movefolderfiles", new FileChangeLogEntryHandler(HandleMoveFolderFiles));
            mHandlerMap.Add("copyfolderfiles", new FileChangeLogEntryHandler(HandleCopyFolderFiles));
            mHandlerMap.Add("updatefile", new FileChangeLogEntryHandler(HandleUpdateFile));
            mHandlerMap.Add("updatefolder", new FileChangeLogEntryHandler(HandleUpdateFolder));
        }
        private void ProcessFileChanges(List<GladFileChangeEntry> FileChanges)
        {
            long LastFileChangeIndexOrg = LastFileChangeIndex;
            if (FileChanges == null || FileChanges.Count == 0)
                return;
            List<FileChangeEntry> CacheChanges = new List<FileChangeEntry>();
            foreach (GladFileChangeEntry gfc in FileChanges)
            {
                if (gfc.ChangeId > LastFileChangeIndex)
                    LastFileChangeIndex = gfc.ChangeId;
                //ignore app changes for bandwidth test
                if (gfc.ResolvedFileName.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/largefile"))
                    continue;
                //ignore app changes for self test
                if (gfc.ResolvedFileName.Contains("D8F45A62-81AA-49D8-AB63-7A0BA7CC682E/"))
                {
                    GTrace.TraceE("[ChangeMgr][change][ignore]" + gfc.ResolvedFileName);
                    continue;
                }
                // find handler
                FileChangeLogEntryHandler HandlerRoutine = null;
                lock (mHandlerMap)
                {
                    try
                    {
                        if (mHandlerMap.ContainsKey(gfc.Action))
                        {
                            HandlerRoutine = mHandlerMap[gfc.Action];
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (HandlerRoutine != null)
                {
                    if (gfc.Action != "dummy")
                    {
                        if (!gfc.ResolvedFileName.StartsWith("/"))
                            gfc.ResolvedFileName = "/" + gfc.ResolvedFileName;
                        GTrace.TraceI("[ChangeMgr][change]" + gfc.Action + "," + gfc.UserEmail + "," + gfc.ResolvedFileName
                            + "," + gfc.ResolvedUserId + "," + ClientCtrl.SessionUserId);
                        HandlerRoutine.Invoke(gfc, CacheChanges);
                    }
                }
                else
                {
                    GTrace.TraceE("[ChangeMgr][change][badcmd]" + gfc.Action + "," + gfc.UserEmail + "," + gfc.ResolvedFileName);
                    //ignore unhandled change action, but keep tracking
                }
            }
            if (LastFileChangeIndexOrg != LastFileChangeIndex)
            {
                //need save
                WOSUserSettings.SetString("LastFileChangeIndex", LastFileChangeIndex.ToString());
            }
            foreach (FileChangeEntry cc in CacheChanges)
                cc.ChangeFromCloud = true;
            OnChanges(CacheChanges);
        }
        void HandleDummyChangeEntry(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
        }
        void HandleDeleteUser(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
        }
        void HandleOpenCommandChannel(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            string HidStr = gfc.ResolvedFileName;
            if (gfc.ResolvedFileName.StartsWith("/"))
                HidStr = gfc.ResolvedFileName.Substring(1);
            //to see if it is toward this device
            if (String.Compare(HidStr, ClientCtrl.InstanceId, true) == 0)
            {
                GTrace.TraceI("[cmd]open channel");
                CloudPorxy.NotifyCommandChannelOpen();
            }
            else
            {
                GTrace.TraceI("[cmd]open channel, wrong hid:" + HidStr + "," + ClientCtrl.InstanceId);
            }
        }
        void HandleWipeDevice(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
        }
        void HandleLinkFolderAdded(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            try
            {
                AttachedFolderMgr.LoadCloudAttachedFolders(true);
                WebUICmdCenter.SysTrayNotify("Linked Folder", gfc.Trace + " linked to local", true);
            }
            catch (Exception e)
            {
                GTrace.TraceException("[cmd]", e);
            }
        }
        void HandleLinkFolderRemove(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            AttachedFolderMgr.LoadCloudAttachedFolders(true);
            WebUICmdCenter.SysTrayNotify("Linked Folder", gfc.Trace + " unlined", true);
        }
        void HandleDeleteFile(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);

            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_REMOVED, gfc.ResolvedFileName, ChangeEntryType.file, gfc.ChangeId));
        }
        void HandleDeleteFolder(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);

            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_REMOVED, gfc.ResolvedFileName, ChangeEntryType.folder, gfc.ChangeId));
        }
        void HandleCreateFolder(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_ADDED, gfc.ResolvedFileName, ChangeEntryType.folder, gfc.ChangeId));
        }
        void HandleRename(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);

            //the trace carry real old file path in this case
            if (gfc.Trace.StartsWith("^^"))
            {
                CloudPath srcPath = new CloudPath(gfc.ResolvedFileName);
                string OldFilePath = null;
                if (String.IsNullOrEmpty(srcPath.Container) || srcPath.Container == "/")
                    OldFilePath = "/" + gfc.Trace.Substring(2);
                else
                    OldFilePath = srcPath.Container + "/" + gfc.Trace.Substring(2);
                GTrace.TraceI("[ChangeMgr][change][rename]" + OldFilePath + "===>" + gfc.ResolvedFileName);
                changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_OLD_NAME, OldFilePath, ChangeEntryType.unknown, gfc.ChangeId));
                changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_NEW_NAME, gfc.ResolvedFileName, ChangeEntryType.unknown, OldFilePath, gfc.ChangeId));
            }
            else
            {
                //fall back to old style
                GTrace.TraceI("[ChangeMgr][change][rename]" + gfc.ResolvedFileName + "===>" + gfc.Trace);
            }
        }
        void HandleSetPerm(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
        }
        void HandleMoveFile(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            string dstPath = GetDestFilePath(gfc);
            if (!String.IsNullOrEmpty(dstPath))
                ResetParentFolderCacheTime(dstPath);

            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_REMOVED, gfc.ResolvedFileName, ChangeEntryType.file, gfc.ChangeId));
            if (!String.IsNullOrEmpty(dstPath))
                changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_ADDED, dstPath, ChangeEntryType.file, gfc.ChangeId));
        }
        void HandleMoveFolderFiles(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            string dstPath = GetDestFilePath(gfc);
            if (!String.IsNullOrEmpty(dstPath))
                ResetItemCacheTime(dstPath);

            ResetItemCacheTime(gfc.ResolvedFileName);
            GTrace.TraceI("[ChangeMgr][change][movefolefiles]" + gfc.ResolvedFileName + "===>" + dstPath);
            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_OLD_NAME, gfc.ResolvedFileName, ChangeEntryType.folder, gfc.ChangeId));
            if (!String.IsNullOrEmpty(dstPath))
                changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_NEW_NAME, dstPath, ChangeEntryType.folder, gfc.ResolvedFileName, CloudChangeAction.movefolderfiles, gfc.ChangeId));
        }

        void HandleCopyFolderFiles(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            string dstPath = GetDestFilePath(gfc);
            GTrace.TraceI("[ChangeMgr][change][copyfolerfiles]" + gfc.ResolvedFileName + "===>" + dstPath);
            if (String.IsNullOrEmpty(dstPath))
                return;
            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_OLD_NAME, gfc.ResolvedFileName, ChangeEntryType.folder, gfc.ChangeId));
            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_RENAMED_NEW_NAME, dstPath, ChangeEntryType.folder, gfc.ResolvedFileName, CloudChangeAction.copyfolderfiles, gfc.ChangeId));
        }
        void HandleUpdateFile(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            ResetItemCacheTime(gfc.ResolvedFileName);
            GTrace.TraceI("[ChangeMgr][change][updatefile]" + gfc.ResolvedFileName);
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            ResetItemCacheTimeDBOnly(gfc.ResolvedFileName);
            
            if (FileSysDB.GetCloudFileInfo(gfc.ResolvedFileName, false) == null)
                changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_ADDED, gfc.ResolvedFileName, ChangeEntryType.file, gfc.ChangeId));
            else
                changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_MODIFIED, gfc.ResolvedFileName, ChangeEntryType.file, gfc.ChangeId));
        }
        void HandleUpdateFolder(GladFileChangeEntry gfc, List<FileChangeEntry> changes)
        {
            ResetItemCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.FILE_ACTION_MODIFIED, gfc.ResolvedFileName, ChangeEntryType.folder, gfc.ChangeId));
        }
        //make sure /a instead of a
        string NormalizedPath(string UserId, string OrigPath)
        {
            if (!OrigPath.StartsWith("/") && OrigPath != "/")
                return "/" + OrigPath;
            else
                return OrigPath;
        }
        public static void ResetParentFolderCacheTime(string FullPath)
        {
            string Container = CloudPath.GetContainer(FullPath);
            DateTime ttlExpired = DateTime.Now.AddYears(-1);
            FileSysDB.UpdateItemCacheTime(Container, ttlExpired);
            CloudFileHandleMgr.UpdateFCBCacheTime(Container, ttlExpired);
        }
        void ResetItemCacheTime(string FullPath)
        {
            DateTime ttlExpired = DateTime.Now.AddYears(-1);
            FileSysDB.UpdateItemCacheTime(FullPath, ttlExpired);
            CloudFileHandleMgr.UpdateFCBCacheTime(FullPath, ttlExpired);
        }
        void ResetItemCacheTimeDBOnly(string FullPath)
        {
            DateTime ttlExpired = DateTime.Now.AddYears(-1);
            GTrace.TraceI("[cache][change]" + FullPath + ", reset");
            FileSysDB.UpdateItemCacheTime(FullPath, ttlExpired);
        }
        string GetDestFilePath(GladFileChangeEntry gfc)
        {
            if (String.IsNullOrEmpty(gfc.Trace))
                return null;

            //so far, trace contains dest file path
            string[] vals = gfc.Trace.Split(new char[] { ':' });
            if (vals.Length == 2)
            {
                if (vals[1].StartsWith("/"))
                    return vals[1];
                else
                    return "/" + vals[1];
            }
            else if (gfc.Trace.StartsWith("^^"))
            {
                //rename case
                string srcContainer = CloudPath.GetContainer(gfc.ResolvedFileName);
                if (srcContainer == "/")
                    return "/" + gfc.Trace.Substring(2);
                else
                    return srcContainer + "/" + gfc.Trace.Substring(2);
            }
            else
                return null;
        }
        public void MonitorWorker()
        {
            try
            {
                string LastFileChangeIndexStr = WOSUserSettings.GetString("LastFileChangeIndex");
                if (!string.IsNullOrEmpty(LastFileChangeIndexStr))
                {
                    try
                    {
                        LastFileChangeIndex = Int64.Parse(LastFileChangeIndexStr);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ie)
            {
                GTrace.TraceE("[ChangeMgr][poll]get last change id ex:" + ie.ToString());
            }
            GTrace.TraceI("[ChangeMgr][poll]Interval:"+mMonitorInterval+","+mEnd.ToString());
            while (!mEnd)
            {
                try
                {
                    if (mWaitEvent.WaitOne(mMonitorInterval))
                    {
                        GTrace.TraceW("[ChangeMgr][poll]exit with notification");
                        return;
                    }
                }
                catch (Exception )
                {
                }
                string TaskInProgessAccts = ""; //to reduce volume load to server
                try
                {
                    int TotalNum = 0;
                    int ProgressNum = 0;
                    int ECountNum = 0;
                    int FailedNum = 0;
                    int TaskStateNum = 0;
                    if (TaskScheduler.GetCombinedTaskStateEx(ref TaskStateNum, ref TotalNum, ref ProgressNum, ref ECountNum, ref FailedNum))
                         TaskInProgessAccts = TaskStateNum + "";
                }
                catch (Exception )
                {
                }
                SysPollResult sr = NamespaceAPI.XAPollSysStatus(LastFileChangeIndex, TaskInProgessAccts);
                if (sr == null)
                {
                    GTrace.TraceE("[ChangeMgr][poll]null result");
                    continue;
                }
                mMonitorInterval = (int)sr.PollingInterval;
                if (!sr.Success)
                {
                    GTrace.TraceE("[ChangeMgr][poll]failed:" + sr.Reason);
                    if (sr.Reason == FAILED_REASON.Authentication_Token_Expired.ToString())
                    {
                        //need signout
                        WebUICmdCenter.SysTrayNotify("Token Expired", "Relogin please", false);
                        WebUICmdCenter.AddWebUICmd("signout", "", "", "");
                        mMonitorInterval = 60000; //sleep more, waiting for your re-login
                    }
                }
                else
                {
                    if (sr.FileChanges != null)
                        GTrace.TraceI("[ChangeMgr][poll]" + sr.FileChanges.Count);
                    mLastChangeTime = DateTime.Now;
                    ClientFileSystem.SetQuota(sr.Quota, sr.Used);
                    ProcessFileChanges(sr.FileChanges);
                }
            }
        }
        public bool ChangesPollingNormal()
        {
            if ((DateTime.Now - mLastChangeTime).TotalMinutes > 10)
                return false;
            else
                return true;
        }
        public void StopMonitor()
        {
            mWaitEvent.Set();
            mHandlerMap = new Dictionary<string, FileChangeLogEntryHandler>(StringComparer.OrdinalIgnoreCase);
            if (mMonitorThread != null)
            {
                mMonitorThread.Join();
                mMonitorThread = null;
            }
            GTrace.TraceE("[ChangeMgr]Stopped");
        }
        public FileChangeManager()
        {
            InitializeHandlerMap();

            ThreadStart ts = new ThreadStart(MonitorWorker);
            mMonitorThread = new Thread(ts);
            mMonitorThread.Start();
        }
        public void SubscribeToChange(FileSystemChangeSubscriberInterface dcs)
        {
            lock (mChangeSubscribers)
            {
                mChangeSubscribers.Add(dcs);
            }
        }
        public void UnsubscribeChange(FileSystemChangeSubscriberInterface dcs)
        {
            lock (mChangeSubscribers)
            {
                mChangeSubscribers.Remove(dcs);
            }
        }
        public void OnChanges(List<FileChangeEntry> changes)
        {
            if (changes == null || changes.Count == 0)
                return;
            GTrace.TraceI("[ChangeMgr][OnChanges]" + changes.Count);
            lock (mChangeSubscribers)
            {
                foreach (FileSystemChangeSubscriberInterface fsi in mChangeSubscribers)
                {
                    fsi.OnChanges(changes);
                }
            }
        }
        //static methods
        public static bool Start()
        {
            GTrace.TraceI("[ChangeMgr]Start");
            mFCMgr = new FileChangeManager();
            return true;
        }
        public static void Stop()
        {
            if (mFCMgr != null)
            {
                mFCMgr.StopMonitor();
                mFCMgr = null;
            }
        }
        public static void Subscribe(FileSystemChangeSubscriberInterface dcs)
        {
            if (mFCMgr == null)
                return;
            mFCMgr.SubscribeToChange(dcs);
        }
        public static void Unsubscribe(FileSystemChangeSubscriberInterface dcs)
        {
            if (mFCMgr == null)
                return;
            mFCMgr.UnsubscribeChange(dcs);
        }
        public static void OnFileChanges(List<FileChangeEntry> list)
        {
            if (mFCMgr == null)
                return;
            mFCMgr.OnChanges(list);
        }
        public static bool ChangeNotificationEnabled()
        {
            if (mFCMgr == null)
                return false;
            return mFCMgr.ChangesPollingNormal();
        }
    }
}
