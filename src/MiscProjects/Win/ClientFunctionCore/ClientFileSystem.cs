/*
 * Starts and stops the client-side file system services, serves a few local HTTP endpoints for a
 * Finder extension and for diagnostics, and forwards file operations arriving through the
 * SMBLibrary types to CloudFileHandleMgr. Start brings up FileSysDB and FileLockMgr first. Then,
 * only for the .NET-only client, it starts the handle, sync, change and cache managers, the
 * Windows-only managers, the HTTP handlers and the saved quota. Stop tears these down with
 * FileSysDB last. Directory listings come from FileSysDB and fall back to, or are refreshed from,
 * the cloud through CloudFileSystem.SyncFolderList, either inline or on the shared mDirTaskWorkers
 * pool. DriveQuota and DriveUsed are shared static state filled from saved settings at start and
 * by SetQuota.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using SMBLibrary;
using SMBLibrary.Server;
using FileAttributes = SMBLibrary.FileAttributes;
using System.Collections.Concurrent;

namespace PelleNex
{
    /// <summary>
    /// Every member is static, so the quota, the command throttle timestamp and the worker pool are
    /// process-wide.
    /// </summary>
    public class ClientFileSystem
    {
        #region static methods
        /// <summary>
        /// Pool constructed with a count of 1 and shared by background directory refreshes from
        /// ListDir and by the Finder lock and unlock commands; Stop calls Reset on it.
        /// </summary>
        static AsynTaskPool mDirTaskWorkers = new AsynTaskPool(1);
        /// <summary>
        /// Started only on Windows inside the .NET-only branch; HandleExtensionCmd adds folders to
        /// it when offline availability is enabled.
        /// </summary>
        static OfflineFolderMonitor mOfflineMonitor = new OfflineFolderMonitor ();
        /// <summary>
        /// Started only under DotNetOnlyClient, but Stop stops it for every client.
        /// </summary>
        public static LocalFileCacheManager mCacheMgr = new LocalFileCacheManager ();
        /// <summary>
        /// FileSysDB and FileLockMgr start for every client, with FileSysDB initialized before any
        /// other service here. Everything else, including the HTTP endpoints and quota loading,
        /// runs only when ClientOSEnv.DotNetOnlyClient is set.
        /// </summary>
        public static void Start()
        {
            GTrace.TraceI("[CLientFS][start]" + ClientOSEnv.DotNetOnlyClient + "," + ClientOSEnv.DotNetOnlyClient);
            #region FileSysDB
            FileSysDB.Initialize();
            #endregion

            #region FileLockMgr
            FileLockMgr.Start();
            #endregion

            #region Others
            if (ClientOSEnv.DotNetOnlyClient)
            {
                #region CloudFileHandleMgr.Initialize();
                CloudFileHandleMgr.Initialize ();
                #endregion

                #region SyncTaskMgr
                SyncTaskMgr.Start();
                #endregion

                #region FileChangeManager
                FileChangeManager.Start();
                #endregion

                #region files cache mgr
                mCacheMgr.Start ();
                #endregion

                #region Start only winclient services
                // Lock, open-file and offline-monitor services run only when the client
                // environment is Windows.
                if (ClientOSEnv.ClientEnvType == EnvOSType.Windows)
                {

                    #region CloudFileLockMgr
                    CloudFileLockMgr.Start();
                    #endregion

                    #region LocalOpenFileMgr
                    LocalOpenFileMgr.Start();
                    #endregion

                    #region Offline Monitor
                    mOfflineMonitor.Start ();
                    #endregion

                }
                #endregion

                #region handlers
                // Each path maps to a static handler below; Stop removes exactly these six paths,
                // so a path added here must also be removed there.
                LocalWebServer.AddRequestHandler("/clientfs/handles", HandleGetHandles);
                LocalWebServer.AddRequestHandler("/clientfs/status", HandleGetStatus);
                LocalWebServer.AddRequestHandler ("/clientfs/fileattr", HandleGetFileAttr);
                LocalWebServer.AddRequestHandler ("/clientfs/finderfileattr", HandleGetFinderFileAttr);
                LocalWebServer.AddRequestHandler ("/clientfs/fileaction", HandleGetFileAction);
                LocalWebServer.AddRequestHandler ("/clientfs/ensureitemexists", HandleEnusureItemExists);
                #endregion

                #region  // read quotas
                // The default is 1024 * 1024^3 bytes (1 TiB) when no saved value exists or the
                // saved value fails to parse. The saved value is in GB, so a saved 50 gives 50 *
                // 1073741824 = 53687091200 bytes.
                DriveQuota = 1024L * 1024L * 1024L;
                DriveQuota *= 1024L;
                string saved = CSSettings.GetSingleUserSetting ("SavedQuota", "acct_info");
                if (!string.IsNullOrEmpty(saved)) {
                    try {
                        long x =  long.Parse (saved);
                        // A saved quota of 0 is treated as 1024 GB, the same rule SetQuota applies
                        // before storing the raw 0.
                        if (x == 0) x = 1024L;
                        DriveQuota = 1024L * 1024L * 1024L;
                        DriveQuota *= x;
                    }
                    catch (Exception ) {
                    }
                }

                // The used amount is saved in bytes and taken as is; if it fails to parse, it
                // stays at 0.
                DriveUsed = 0L;
                saved = CSSettings.GetSingleUserSetting ("SavedQuotaUsed", "acct_info");
                if (!string.IsNullOrEmpty(saved)) {
                    try {
                        long x =  long.Parse (saved);
                        DriveUsed = x;
                    }
                    catch (Exception ) {
                    }
                }
                GTrace.AuditI ("[CLientFS][Quota][int]" + CommonUtilsShared.FormatBytes(DriveQuota) + "," + CommonUtilsShared.FormatBytes(DriveUsed));
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Unregisters handlers and stops managers roughly in reverse of Start, with FileLockMgr
        /// and FileSysDB last.
        /// </summary>
        public static void Stop()
        {
            #region stop what Start started for the .NET-only client
            // The cache manager and the task pool are stopped for every client, before the
            // DotNetOnlyClient check.
            mCacheMgr.Stop ();
            mDirTaskWorkers.Reset ();
            if (ClientOSEnv.DotNetOnlyClient)
            {
                DriveUsed = 0L;
                DriveQuota = 1024L * 1024L * 1024L;
                #region SMB2 provider
                LocalWebServer.RemoveRequestHandler("/clientfs/handles");
                LocalWebServer.RemoveRequestHandler("/clientfs/status");
                LocalWebServer.RemoveRequestHandler("/clientfs/fileattr");
                LocalWebServer.RemoveRequestHandler("/clientfs/finderfileattr");
                LocalWebServer.RemoveRequestHandler("/clientfs/fileaction");
                LocalWebServer.RemoveRequestHandler("/clientfs/ensureitemexists");
                #endregion

                #region Offline Monitor
                mOfflineMonitor.Stop ();
                #endregion

                #region LocalOpenFileMgr stop
                LocalOpenFileMgr.Stop();
                #endregion

                #region CloudFileLockMgr
                CloudFileLockMgr.Stop();
                #endregion

                #region FileChangeManager
                FileChangeManager.Stop();
                #endregion

                #region SyncTaskMgr
                SyncTaskMgr.Stop();
                #endregion

            }
            #endregion


            #region File lock mgr
            FileLockMgr.Stop();
            #endregion

            #region FileSysDB
            FileSysDB.UnInitialize();
            #endregion
        }
        #endregion

        #region debug helpers
        /// <summary>
        /// Logs the call and answers every request with the fixed text "101".
        /// </summary>
        static void HandleGetFileAttr(HttpListenerContext context)
        {
            GTrace.TraceI("[clientfs]get file attr");
            LocalWebServer.OutputToResponse(context, "text","101");
        }

        /// <summary>
        /// Time of the last accepted Finder extension command. Starting it five minutes in the past
        /// lets the first command pass the five-second throttle in HandleExtensionCmd.
        /// </summary>
        static DateTime mLastExtCmdTime = DateTime.Now.AddMinutes(-5);
        // called by finder extesion
        static void HandleGetFinderFileAttr(HttpListenerContext context)
        {
            // Answers with a numeric flag as text. Bad, foreign, unknown and failing paths all get
            // "0", and so do extension commands.
            GTrace.TraceI ("[clientfs][finderattr]");
            try {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                System.IO.StreamReader reader = new StreamReader (request.InputStream);
                // The path comes from the x-glad-path header; the request body is not read.
                string Container = request.Headers["x-glad-path"];

                if (string.IsNullOrEmpty (Container)) {
                    GTrace.TraceE("[finderattr][badpara]empty");
                    LocalWebServer.OutputToResponse(context, "text","0");
                    return;
                }
                GTrace.TraceI("[clientfs][finderattr]" + Container);
                // The leading slash is added before the prefix check, so a header without one
                // still matches.
                if (!Container.StartsWith("/")) Container = "/" + Container;

                // Only paths under /Users/Shared/CloudDrive are handled, and that prefix is
                // stripped, so /Users/Shared/CloudDrive/a/b becomes the cloud path /a/b.
                if (!Container.StartsWith("/Users/Shared/CloudDrive")) {
                    GTrace.TraceE("[finderattr][badpara]not my file" + Container);
                    LocalWebServer.OutputToResponse(context, "text","0");
                    return;
                }
                Container = Container.Replace("/Users/Shared/CloudDrive", "");

                // interested file paths for contextual menu extension
                // like /folder1/file1^^^request
                if (Container.Contains("^^^"))
                {
                    // Paths carrying a ^^^ suffix are commands rather than attribute queries, and
                    // the Finder gets "0" back whatever the command does.
                    HandleExtensionCmd(Container);
                    LocalWebServer.OutputToResponse(context, "text","0");
                    return;
                }

                // Any path containing gladrootver is answered with this fixed value without a
                // database lookup.
                long finderAttrFlag = 9900009L;
                // detect root
                if (Container.Contains ("gladrootver")) {
                    GTrace.TraceE ("[finderattr][root]");

                    LocalWebServer.OutputToResponse (context, "text", "" + finderAttrFlag);
                    return;
                }
                // The lookup uses the database only; unlike HandleEnusureItemExists, an unknown
                // path is not fetched from the cloud and answers "0".
                CloudFileInfo cinfo = FileSysDB.GetCloudFileInfo (Container, false);
                if (cinfo == null) {
                    GTrace.TraceE ("[finderattr]" + Container + ", none");

                    LocalWebServer.OutputToResponse (context, "text", "0");
                    return;
                }

                // The flag is built by adding to a base: +1 while uploading, otherwise +2 if
                // cached; +100 for a checked-out file; +1000 for an offline folder. An uploading,
                // checked-out file gives 9900000 + 1 + 100 = 9900101, and a cached offline folder
                // gives 9900000 + 2 + 1000 = 9901002.
                finderAttrFlag = 9900000L;
                if (cinfo.Uploading != 0) finderAttrFlag++;
                else if (cinfo.State == FCBState.FCB_STATE_CACHED) finderAttrFlag += 2L;

                if (!cinfo.IsFolder) {
                    if (PendingCheckInMgr.isCheckedOut (Container)) {
                        finderAttrFlag += 100L;
                    }
                } else {
                    if (FileSysDB.IsOffline(Container)) {
                        finderAttrFlag += 1000L;
                    }
                }

                GTrace.TraceE ("[finderattr][root]" + Container + "," + finderAttrFlag);
                LocalWebServer.OutputToResponse (context, "text", "" + finderAttrFlag);
            }
            catch (Exception ex) {
                GTrace.TraceE ("[finderattr][ex]" + ex.ToString ());
                LocalWebServer.OutputToResponse (context, "text", "0");
            }
        }

        /// <summary>
        /// Resolves the path through GetFileInfo, so FCB and database entries both count. It then
        /// queues a web UI command, runs a folder sync, changes the offline flag or queues a lock
        /// task.
        /// </summary>
        static void HandleExtensionCmd(string FullPath)
        {
            // Splitting on a single '^' leaves empty entries between the three markers, so
            // /a/b^^^share gives [/a/b, "", "", share]; the first entry is the path and the last
            // is the command.
            string[] splits = FullPath.Split (new char[]{ '^' });
            string FilePath = splits [0];
            string ExtensionCommand = splits [splits.Length - 1];
            CloudFileInfo finfo = null;
            WOSRESULT result = GetFileInfo(out finfo, FilePath);

            if (!result.Success) {
                GTrace.TraceE ("[SMB][HandleExtensionCmd]" + FilePath + ", cmd:" + ExtensionCommand + ", failed:" +
                result.mErrorCode + "," + result.Reason);
                return;
            } else {
                // Commands arriving within five seconds of the last accepted one are dropped
                // without notice, though the audit line below still logs them. An unrecognised
                // command name also resets the timestamp and does nothing else.
                if ((DateTime.Now - ClientFileSystem.mLastExtCmdTime).TotalSeconds > 5) {
                    ClientFileSystem.mLastExtCmdTime = DateTime.Now;
                    if (ExtensionCommand == "request") {
                        // Before a path is passed to the web UI, '#' becomes '|', '+' becomes ':'
                        // and '&' becomes '^'; every web UI branch below repeats the same mapping.
                        WebUICmdCenter.AddWebUICmd("requestfile", FilePath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                    } else if (ExtensionCommand == "forceRefresh") {
                        List<CloudFileInfo> clist = null;
                        // The folder listing is synced synchronously on the request thread, and
                        // the outcome is reported only through a tray notification.
                        result = CloudFileSystem.SyncFolderList (out clist, FilePath, false);
                        if (result.Success)
                            WebUICmdCenter.SysTrayNotify ("Refresh succeed", FilePath, true);
                        else
                            WebUICmdCenter.SysTrayNotify ("failed", FilePath, true);
                    } else if (ExtensionCommand == "share") {
                        if (finfo.IsFolder)
                            WebUICmdCenter.AddWebUICmd ("sharefolder", FilePath.Replace ("#", "|").Replace ("+", ":").Replace ("&", "^"), "", "");
                        else
                            WebUICmdCenter.AddWebUICmd ("sharefile", FilePath.Replace ("#", "|").Replace ("+", ":").Replace ("&", "^"), "", "");
                    } else if (ExtensionCommand == "link") {
                        if (finfo.IsFolder)
                            WebUICmdCenter.AddWebUICmd ("linkfolder", FilePath.Replace ("#", "|").Replace ("+", ":").Replace ("&", "^"), "", "");
                        else
                            WebUICmdCenter.AddWebUICmd ("linkfile", FilePath.Replace ("#", "|").Replace ("+", ":").Replace ("&", "^"), "", "");
                    } else if (ExtensionCommand == "version") {
                        WebUICmdCenter.AddWebUICmd ("manageversion", FilePath.Replace ("#", "|").Replace ("+", ":").Replace ("&", "^"), "", "");
                    } else if (String.Compare (ExtensionCommand, "webApp", true) == 0) {
                        WebUICmdCenter.AddWebUICmd ("openweb", FilePath.Replace ("#", "|").Replace ("+", ":").Replace ("&", "^"), "", "");
                    } else if (ExtensionCommand == "eoff") {
                        // The folder goes on the offline monitor only if the database flag update
                        // succeeds, and it is added as a folder that includes its subtree.
                        if (FileSysDB.UpdateItemOfflineflag (FilePath, 1u)) {
                            mOfflineMonitor.AddSyncItem (new SyncItem () {
                                ItemPath = FilePath,
                                IsFolder = true,
                                IncludeSubtree = true
                            });
                            WebUICmdCenter.SysTrayNotify ("Offline available enabled", FilePath, true);
                        } else
                            WebUICmdCenter.SysTrayNotify ("failed", FilePath, true);
                    } else if (ExtensionCommand == "doff") {
                        if (FileSysDB.UpdateItemOfflineflag (FilePath, 0u))
                            WebUICmdCenter.SysTrayNotify ("Offline available disabled", FilePath, true);
                        else
                            WebUICmdCenter.SysTrayNotify ("failed", FilePath, true);
                    } else if (ExtensionCommand == "filelock") {
                        // Checkout and checkin run on mDirTaskWorkers instead of the request
                        // thread, so no success or failure is reported from here.
                        mDirTaskWorkers.AddTaskItem (new AsyncCheckout (FilePath));
                    } else if (ExtensionCommand == "fileunlock") {
                        mDirTaskWorkers.AddTaskItem (new AsyncCheckin (FilePath));
                    }
                }
                GTrace.AuditI ("[SMB][HandleExtensionCmd]" + FilePath + ", cmd:"+ExtensionCommand);
            }
        }


        static void HandleGetFileAction(HttpListenerContext context)
        {

        }
        // called by webserver from smb client
        static void HandleEnusureItemExists(HttpListenerContext context)
        {
            // The item path is the whole request body, and a leading slash is added if it is
            // missing.
            try {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                System.IO.StreamReader reader = new StreamReader (request.InputStream);
                string Container = reader.ReadToEnd ();

                if (string.IsNullOrEmpty(Container)) {
                    GTrace.TraceE("[EnusreItem][badpara]empty");
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, "Bad parameter");
                    return;
                }
                if (!Container.StartsWith("/")) Container = "/" + Container;

                // Looks in the local database first. On a miss it syncs the parent folder from the
                // cloud and looks again, so an item that exists in the cloud but was not yet
                // listed locally is found on the second lookup.
                CloudFileInfo cinfo = FileSysDB.GetCloudFileInfo (Container, false);

                if (cinfo == null) {
                    GTrace.TraceE ("[EnusreItem]" + Container + ", list from cloud");
                    List<CloudFileInfo> clist = null;
                    CloudFileSystem.SyncFolderList (out clist, CloudPath.GetContainer(Container), false);
                    cinfo = FileSysDB.GetCloudFileInfo (Container, false);
                }

                if (cinfo != null) {
                    GTrace.TraceI ("[EnusreItem]" + Container + ", exist");
                    LocalWebServer.SendResponse(context, WebResultCode.Success, "");
                } else {

                    GTrace.TraceE ("[EnusreItem]" + Container + ", not exits");
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, "not found");
                }

            }
            catch (Exception ex) {
                GTrace.TraceE ("[EnusreItem][ex]" + ex.ToString ());
                LocalWebServer.SendResponse(context, WebResultCode.Fail, ex.ToString());
            }
        }

        static void HandleGetHandles(HttpListenerContext context)
        {
            string ret = CloudFileHandleMgr.GetHandles();
            MMCHandlers.OutputToResponse(context, "text/log", ret);
        }

        /// <summary>
        /// Builds a plain-text report in three sections: open handles, current locks, and open
        /// files as [pid][process][fileid]path. A null open-file list leaves the last section
        /// empty.
        /// </summary>
        static void HandleGetStatus(HttpListenerContext context)
        {
            StringBuilder sb = new StringBuilder ();
            sb.AppendLine ("*************************Handles*********************");
            string ret = CloudFileHandleMgr.GetHandles();
            sb.Append (ret);
            sb.AppendLine ("\n\n\n*************************Locks*********************");
            sb.Append (CloudFileLockMgr.GetCurrentLockString ());
            sb.AppendLine ("\n\n\n*************************Open files*********************");
            List<DriveOpenFile> OpenedFileList = LocalOSFileSys.GetAllOpenFiles ();
            if (OpenedFileList != null) {
                foreach (var F in OpenedFileList) {
                    sb.AppendLine (string.Format ("[{0}][{1}][{2}]{3}", F.ProcessId, F.ProcessName, F.FileId, F.FilePath));
                }
            }
            MMCHandlers.OutputToResponse(context, "text/log", sb.ToString());
        }
        #endregion



        #region provider wrapper
        /// <summary>
        /// Each provider wrapper takes an untyped handle and passes it on cast with 'as', so any
        /// object that is not a CloudFileHandle reaches CloudFileHandleMgr as null.
        /// </summary>
        public static WOSRESULT CreateFile(out object handle, out FileStatus fileStatus,
            string path, AccessMask desiredAccess, FileAttributes fileAttributes,
            ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions,
            SecurityContext securityContext)
        {
            return CloudFileHandleMgr.CreateFile(out handle, out fileStatus,
                path, desiredAccess, fileAttributes, shareAccess,
                createDisposition, createOptions, securityContext);
        }

        public static WOSRESULT CloseFileHandle(object h)
        {
            return CloudFileHandleMgr.CloseFileHandle(h as CloudFileHandle);
        }

        public static WOSRESULT GetCloudFileInfo(out CloudFileInfo result, object h)
        {
            return CloudFileHandleMgr.GetCloudFileInfo(out result, h as CloudFileHandle);
        }

        public static WOSRESULT ListDir(out List<CloudFileInfo> Contents, object h)
        {
            return CloudFileHandleMgr.ListDir(out Contents, h as CloudFileHandle);
        }
        public static WOSRESULT ReadFile(out byte[] data, object handle, long offset, int maxCount)
        {
            return CloudFileHandleMgr.ReadFile(out data, handle as CloudFileHandle,
                offset, maxCount);
        }

        public static WOSRESULT WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
        {
            return CloudFileHandleMgr.WriteFile(out numberOfBytesWritten, handle as CloudFileHandle,
                offset, data);
        }

        public static WOSRESULT Rename(object handle, string newname, bool ReplaceIfExists)
        {
            return CloudFileHandleMgr.Rename(handle as CloudFileHandle, 
                newname, ReplaceIfExists);
        }

        public static WOSRESULT SetFileBasicInfo(object handle, FileAttributes attr,
            DateTime CreateTime,
            DateTime ModifyTime,
            DateTime ChangeTime,
            DateTime AccessTime)
        {
            return CloudFileHandleMgr.SetFileBasicInfo(handle as CloudFileHandle,
                attr, CreateTime, ModifyTime, ChangeTime, AccessTime);
        }

        public static WOSRESULT SetEndOfFile(object handle, long offset)
        {
            return CloudFileHandleMgr.SetEndOfFile(
                handle as CloudFileHandle, offset);
        }

        public static WOSRESULT SetAllocationOfFile(object handle, long offset)
        {
            return CloudFileHandleMgr.SetAllocationOfFile(
                handle as CloudFileHandle, offset);
        }

        public static WOSRESULT SetPendingDelete(object handle, bool PendingDelete)
        {
            return CloudFileHandleMgr.SetPendingDelete(
                handle as CloudFileHandle, PendingDelete);
        }


        /// <summary>
        /// Returns "[Unknown]" for null or for anything that is not a CloudFileHandle, instead of
        /// throwing.
        /// </summary>
        public static string GetFileHandlePath(object h)
        {
            try {
                CloudFileHandle fh = h as CloudFileHandle;
                if (fh != null) return fh.CloudFilePath;
            }
            catch (Exception) {
            }
            return "[Unknown]";
        }




        #endregion

        #region Notify change
        public static WOSRESULT NotifyChange(
            out object ioRequest,
            object handle,
            NotifyChangeFilter completionFilter,
            bool watchTree,
            int outputBufferSize,
            OnNotifyChangeCompleted onNotifyChangeCompleted,
            object context)
        {
            return CloudFileHandleMgr.NotifyChange(out ioRequest,
                handle as CloudFileHandle, completionFilter, watchTree, outputBufferSize, 
                onNotifyChangeCompleted, context);
        }

        /// <summary>
        /// Only NotifyChangeHandle requests can be cancelled; null and every other type get an
        /// invalid-handle result.
        /// </summary>
        public static WOSRESULT CancelRequest(object handle)
        {
            if (handle == null) return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "null handle");
            else if (handle is NotifyChangeHandle) {
                ((NotifyChangeHandle)handle).CancelRequest ();
                return WOSRESULT.WR_SUCCESS;
            } else
                return new WOSRESULT(WOSRESULT.WR_CODE_INVALID_HANDLE, "unknown handle type:" + handle.ToString());
        }

        /// <summary>
        /// As in CancelRequest, only NotifyChangeHandle has its own display string; other objects
        /// fall back to ToString.
        /// </summary>
        public static string GetRequestDisplayString(object handle)
        {
            if (handle == null) return "null handle";
            else if (handle is NotifyChangeHandle)
                return ((NotifyChangeHandle)handle).DisplayString;
            else
                return handle.ToString ();
        }
            
        #endregion




        #region New file system nonprovider methods
        /// <summary>
        /// Chooses the source by ListDirOptions: always_from_cloud goes straight to
        /// CloudFileSystem.SyncFolderList, and the other options read FileSysDB first.
        /// </summary>
        public static WOSRESULT ListDir(out List<CloudFileInfo> contents, string Container, 
            bool background = false, 
            ListDirOptions ops = ListDirOptions.ondemand_sync)
        {
            GTrace.TraceI ("[cfs][list]"+Container);
            if (ops == ListDirOptions.always_from_cloud) {
                GTrace.TraceI ("[cfs][list][cloudonly]" + Container);
                return CloudFileSystem.SyncFolderList (out contents, Container, background);
            } else {
                // list from local db
                contents = FileSysDB.ListDir (Container);
                // A null database result becomes an empty list, so the local branch never hands
                // back null from FileSysDB.
                if (contents == null) contents = new List<CloudFileInfo>();

                // when local is not initialized or synced yet, get from cloud
                if (contents.Count == 0)
                {
                    // An empty local listing is taken to mean the folder is not synced yet.
                    // local_only returns success with the empty list, and every other option is
                    // upgraded to a blocking cloud sync, so ondemand_sync on an unsynced folder
                    // syncs inline instead of queuing.
                    if (ops == ListDirOptions.local_only) {
                        GTrace.TraceI ("[cfs][list][localonly][empty]" + Container);
                        return new WOSRESULT (0u);
                    } else {
                        GTrace.TraceI ("[cfs][list][empty][switchtocloud]" + Container);
                        ops = ListDirOptions.always_sync_from_cloud;
                    }
                }

                // always sync
                if (ops == ListDirOptions.always_sync_from_cloud) {
                    GTrace.TraceI ("[cfs][list][synccloud]" + Container);
                    List<CloudFileInfo> clist;
                    WOSRESULT ret = CloudFileSystem.SyncFolderList(out clist, Container, background);
                    // If the cloud sync fails, the method falls through and still returns code 0
                    // with the local, possibly empty, list.
                    if (ret.Success) {
                        contents = clist;
                        return ret;
                    }
                }

                // on demand
                if (ops == ListDirOptions.ondemand_sync) {
                    GTrace.TraceI ("[cfs][list][ondemand]" + Container);
                    // Returns the local list at once and refreshes the folder on mDirTaskWorkers.
                    // This is reached only when the local list was non-empty, because an empty
                    // list was upgraded above.
                    AsyncSyncDirContent (Container);
                }

                return new WOSRESULT (0u);
            }
        }

        /// <summary>
        /// Checks in-memory FCBs first, then FileSysDB, and returns WR_NOT_FOUND when neither knows
        /// the path.
        /// </summary>
        public static WOSRESULT GetFileInfo(out CloudFileInfo result, string fullPath)
        {
            // item is likely created in memory and not persisted to local DB yet.
            // read size from memory first
            WOSRESULT ret = CloudFileHandleMgr.GetFileInfoFromFCB (out result, fullPath);
            if (ret.Success) {
                GTrace.TraceI ("[ClientFS][GetFileInfo][FCB]" + fullPath);
                return ret;
            }

            result = FileSysDB.GetCloudFileInfo (fullPath, false);
            if (result != null) {
                // Database entries report their modify time as the access time; entries found
                // through the FCB keep whatever the handle manager set.
                result.LastAccessTime = (long)result.LastModifyTime;
                return WOSRESULT.WR_SUCCESS;
            } else
                return WOSRESULT.WR_NOT_FOUND;
        }

        /// <summary>
        /// Queues an AsyncDirWorker on the shared pool and returns without waiting.
        /// </summary>
        static void AsyncSyncDirContent(string Container)
        {
            mDirTaskWorkers.AddTaskItem(new AsyncDirWorker(Container));
        }

        public static void OnDirectoryCreated(string FullPath)
        {
            // call back when dir is created, so the change can be notified to clients
            CloudFileHandleMgr.OnDirectoryCreated(FullPath);

            // when dir is created, it need to be removed from deleting list
            FileSysDB.UpdateItemDeleting(FullPath, 0u);
            // when dir is created, the uploading flag need to be changed so the folder won't be deleted during refreshing folder
            FileSysDB.UpdateItemUploading(FullPath, 0u);
        }

        /// <summary>
        /// Gets or sets the drive quota. in bytes
        /// </summary>
        /// <value>The drive quota.</value>
        public static long DriveQuota
        { get; set; }
        /// <summary>
        /// Bytes in use, taken from saved settings at start or from SetQuota, and reset to 0 by
        /// Stop.
        /// </summary>
        public static long DriveUsed
        { get; set; }
        /// <summary>
        /// for windows client
        /// </summary>
        /// <param name="Quota">quota in GB</param>
        /// <param name="Used">in Bytes</param>
        public static void SetQuota(long Quota, long Used)
        {
            // Quota arrives in GB, and 0 means 1024 GB. It is multiplied by 1024 three times, so
            // Quota 5 gives 5 * 1073741824 = 5368709120 bytes.
            if(Quota == 0 ) DriveQuota = 1024;
            else DriveQuota = Quota;
            DriveQuota *= 1024L;
            DriveQuota *= 1024L;
            DriveQuota *= 1024L;

            DriveUsed = Used;

            // The raw GB value, including 0, is what gets persisted; Start applies the same
            // 0-to-1024 rule when it reads the value back.
            CSSettings.AddOrUpdateUserSetting ("SavedQuota", Quota.ToString(), "acct_info");
            CSSettings.AddOrUpdateUserSetting ("SavedQuotaUsed", Used.ToString (), "acct_info");
            GTrace.AuditI ("[CLientFS][Quota][set]" + Quota + "," + CommonUtilsShared.FormatBytes (DriveQuota) + "," + CommonUtilsShared.FormatBytes (DriveUsed));
        }
        #endregion

    }
}
