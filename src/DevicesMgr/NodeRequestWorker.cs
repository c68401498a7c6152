/*
 * Runs a background loop that polls a remote node-request channel and dispatches each command by
 * name, case-insensitively, through a static handler table. Matched commands are queued onto an
 * AsynTaskPool. Unmatched commands go to ClientOSEnv.HandleCloudProxyCmd on the loop thread. Each
 * handler calls a manager such as ClientBackupMgr and replies through
 * NamespaceAPIBase.XANodeResponse with the command id, a text payload and a success flag. Start
 * must run before commands arrive, because it creates the pool that ProcessCommand uses. On
 * non-SynoIntegrated clients without WOS_KEEP_CMD_CHANNLE, polling pauses once no command or
 * notification has been seen for 120 seconds, and resumes when NotifyCommandChannelOpen signals
 * the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;


using user;

namespace PelleNex {

    public class NodeRequestWorker {
        /// <summary>
        /// Created by Start and cleared by Stop. ProcessCommand queues every matched command here,
        /// so it must be non-null while the loop runs.
        /// </summary>
        private AsynTaskPool mTaskProcessWorkers;
        /// <summary>
        /// Static and shared by all instances. The static constructor fills it once with a
        /// case-insensitive comparer, so "getversion" and "GetVersion" reach the same handler.
        /// </summary>
        private static Dictionary<string, ProxyCommandHandler> mCmdMap;
        private Thread mWorkerThread = null;
        /// <summary>
        /// Set by Stop and checked at the top of each loop pass and again right after a
        /// notification wakes the loop.
        /// </summary>
        private bool mEnd = false;
        /// <summary>
        /// Starts ten minutes in the past so IsActiveChannel is false at first: Now minus (Now - 10
        /// min) is 600 seconds, which is not under 120. A gated client therefore waits for a
        /// notification before its first poll.
        /// </summary>
        private DateTime mLastCmdTime = DateTime.Now.AddMinutes(-10);
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne and then the event returns to unsignaled. A
        /// Set made while nobody waits stays pending until the next WaitOne consumes it.
        /// </summary>
        private EventWaitHandle mNotifyEvent = null;

        public NodeRequestWorker() {
            try {
                // Tries a named event first. If creating it throws, the catch clears the field and
                // the check below makes an unnamed local event, so the field is never null after
                // construction.
                mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "CSProxyWait");
            } catch (Exception) { mNotifyEvent = null;  }
            if (mNotifyEvent == null) {
                mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            }
        }

        /// <summary>
        /// Wakes the loop if it is waiting for channel activity. The wake marks the channel active
        /// for the next 120 seconds.
        /// </summary>
        public void NotifyCommandChannelOpen() {
            mNotifyEvent.Set();
        }


        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each name may be registered only once.
        /// AttachFolder and GetTaskList are added only when DotNetOnlyClient is true; otherwise
        /// those names fall through to HandleCloudProxyCmd.
        /// </summary>
        static NodeRequestWorker() {
            mCmdMap = new Dictionary<string, ProxyCommandHandler>(StringComparer.OrdinalIgnoreCase);

            mCmdMap.Add("GetVersion", HandleGetVersion);

            mCmdMap.Add("ListLocalDir", HandleListLocalDir);
            mCmdMap.Add("AddBackupSet", HandleAddBackupSet);
            mCmdMap.Add("DeleteBackupSet", HandleDeleteBackupSet);
            mCmdMap.Add("EditBackupSet", HandleEditBackupSet);
            mCmdMap.Add("PauseBackupSet", HandlePauseBackupSet);
            mCmdMap.Add("ResumeBackupSet", HandleResumeBackupSet);
            mCmdMap.Add("ForceStartBackupSet", HandleForceStartBackupSet);
            mCmdMap.Add("AddTargetFolder", HandleAddTargetFolder);
            mCmdMap.Add("EditTargetFolder", HandleEditTargetFolder);
            mCmdMap.Add("DeleteTargetFolder", HandleDeleteTargetFolder);
            mCmdMap.Add("PollBackupSetRun", HandlePollBackupSetRun);

            mCmdMap.Add("AddSnapShot", HandleAddSnapShot);
            mCmdMap.Add("DeleteRestoreTask", HandleDeleteRestoreTask);
            mCmdMap.Add("GetRestoreAudit", HandleGetRestoreAudit);
            mCmdMap.Add("PollRestoreTaskStatus", HandlePollRestoreTaskStatus);
            mCmdMap.Add("AddRestoreTask", HandleAddRestoreTask);

            if (ClientOSEnv.DotNetOnlyClient) {
                mCmdMap.Add("AttachFolder", HandleAttacheFolder);
                mCmdMap.Add("GetTaskList", HandleGetTaskList);
            }
        }

        /// <summary>
        /// Replies with an empty successful result without querying any task data.
        /// </summary>
        private static void HandleGetTaskList(string CmdId, string Cmd, string Para) {
            GTrace.TraceI("[NodeRequestWorker][GtaskList][notimpl]:" + CmdId);
            NamespaceAPIBase.XANodeResponse(CmdId, "", true);
        }

        private static void HandleAttacheFolder(string CmdId, string Cmd, string Para) {
            // Para must be exactly two newline-separated fields, which become the two arguments of
            // AddNewAttachedFoler. For example, "a\nb" splits into two parts and proceeds, while
            // "a", "a\nb\nc" or "a\nb\n" (three parts) get a failure reply.
            string[] paras = Para.Split('\n');
            if(paras.Length != 2) {
                GTrace.TraceE("[NodeRequestWorker][Attachedfolder]bad para:" + Para);
                NamespaceAPIBase.XANodeResponse(CmdId, "", false);
                return;
            }

            var wResult = AttachedFolderMgr.AddNewAttachedFoler(paras[0], paras[1]);
            if (wResult.Success) {
                GTrace.TraceI("[NodeRequestWorker][Attachedfolder]"+Para+", done");
                NamespaceAPIBase.XANodeResponse(CmdId, "", true);
            } else {
                GTrace.TraceE("[NodeRequestWorker][Attachedfolder]" + Para + ", failed:" + wResult.Reason);
                NamespaceAPIBase.XANodeResponse(CmdId, "", false);
            }
        }

        private static void HandleGetVersion(string CmdId, string Cmd, string Para) {
            // AppendLine adds Environment.NewLine after text that already holds "\n3", so the
            // reply starts with the client kind on one line and "3" on the next. The kind is
            // chosen by ClientEnvType, and any type other than Windows or SynoIntegrated reports
            // as the Mac client.
            StringBuilder swVer = new StringBuilder();
            if(ClientOSEnv.ClientEnvType == EnvOSType.Windows) {
                swVer.AppendLine("Windows Client\n3");
            } else if (ClientOSEnv.ClientEnvType == EnvOSType.SynoIntegrated) {
                swVer.AppendLine("Server Agent\n3");
            } else {
                swVer.AppendLine("Mac Client\n3");
            }
            // Only total, running, failed and pending reach the reply, and only if GetTaskStateEx
            // returns true. Otherwise the reply holds just the two header lines.
            int total = 0, failed = 0, waitVerify = 0, running = 0, taskState = 0, subTaskState = 0, pending = 0;

            if(TaskScheduler.GetTaskStateEx(TaskScheduler.SystemSyncTaskId, ref taskState, ref subTaskState, ref total, ref pending, ref running, ref failed, ref waitVerify)) {
                  // The field order is id;total;running;failed;pending;0, which differs from the
                  // ref-argument order. For example, total 10, running 1, failed 2 and pending 3
                  // give "id;10;1;2;3;0".
                  swVer.Append(TaskScheduler.SystemSyncTaskId + ";" + total + ";" + running + ";" + failed + ";" + pending + ";0");

            }
            GTrace.TraceI("[NodeRequestWorker][GetVersion]:"+ CmdId + "," + swVer);
            NamespaceAPIBase.XANodeResponse(CmdId, swVer.ToString(), true);
        }
        private static void HandleListLocalDir(string CmdId, string Cmd, string Para) {
            // Para is the directory to list. A null result and an unsuccessful result each get a
            // failure reply and stop here.
            DirResult wDirResult = ClientOSEnv.LocalListDir(Para, null);
            if (wDirResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to enumerate folder content", false);
                GTrace.TraceE("[NodeRequestWorker][LocalList] filed" + Para);
                return;
            }
            if (!wDirResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to enumerate folder content:" + wDirResult.Reason, false);
                GTrace.TraceE("[NodeRequestWorker][LocalList] filed:" + Para + "," + wDirResult.Reason);
                return;
            }
            try {
                StringBuilder sbOut = new StringBuilder();
                // Only folders are emitted, one per line as "DisplayName<TAB>path". The path is
                // the bare key when Para is empty (the root listing), or Para + "\" + key
                // otherwise. For example, Para "C:\data" and key "docs" give "...\tC:\data\docs".
                foreach(FileNode fn in wDirResult.Contents) {
                    if (!fn.IsFolder) continue;

                    if(string.IsNullOrEmpty(Para))
                        sbOut.AppendLine(fn.DisplayName +"\t" + fn.Key);
                    else sbOut.AppendLine(fn.DisplayName + "\t" + Para + "\\"+ fn.Key);
                }
                // Removing "\r" leaves lines separated by "\n" alone, whatever Environment.NewLine
                // is on the platform.
                NamespaceAPIBase.XANodeResponse(CmdId, sbOut.ToString().Replace("\r", ""), true);
                GTrace.TraceI("[NodeRequestWorker][LocalList]" + Para + "," + sbOut);

            } catch(Exception Ex) {
                // On an exception the error is only traced, and no reply is sent for this CmdId.
                GTrace.TraceException("NodeRequestWorker][LocalList]", Ex);
            }
        }
        /// <summary>
        /// Reply pattern shared by the ClientBackupMgr handlers: a null result sends a fixed
        /// failure text, an unsuccessful result sends that text plus Reason, and success sends
        /// either Context or "done". Add, poll, restore and audit commands return Context; edit,
        /// delete, pause, resume, snapshot and force start reply "done".
        /// </summary>
        private static void HandleAddBackupSet(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.AddNewBackupSet(Para);
            if (wResult==null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }            
            if(!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, wResult.Context, true);
        }

        /// <summary>
        /// Para goes to ClientBackupMgr unchanged, and on success the reply is "done" rather than
        /// Context.
        /// </summary>
        private static void HandleAddTargetFolder(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.AddTargetFolder(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }
        private static void HandleEditTargetFolder(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.EditTargetFolder(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }
        private static void HandleDeleteTargetFolder(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.DeleteTargetFolder(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        /// <summary>
        /// Returns the manager's Context as the payload, so the caller receives the polled run
        /// state text.
        /// </summary>
        private static void HandlePollBackupSetRun(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.PollBackupSetRun(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, wResult.Context, true);
        }

        /// <summary>
        /// Same pattern as the backup set poll; the restore task status text in Context is the
        /// payload.
        /// </summary>
        private static void HandlePollRestoreTaskStatus(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.PollRestoreTaskStatus(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, wResult.Context, true);
        }

        /// <summary>
        /// The successful reply carries Context from AddRestoreTask, not a fixed "done".
        /// </summary>
        private static void HandleAddRestoreTask(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.AddRestoreTask(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, wResult.Context, true);
        }

        /// <summary>
        /// Uses var, but the result is read through the same Success, Reason and Context members as
        /// the other handlers.
        /// </summary>
        private static void HandleGetRestoreAudit(string CmdId, string Cmd, string Para) {
            var wResult = ClientBackupMgr.GetRestoreAudit(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to get audit trace", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to get audit trace:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, wResult.Context, true);
        }
        /// <summary>
        /// The snapshot request text in Para is passed through unchanged, and success replies
        /// "done".
        /// </summary>
        private static void HandleAddSnapShot(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.AddSnapshot(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add snapshot", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add snapshot:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }
        private static void HandleEditBackupSet(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.EditBackupSet(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        /// <summary>
        /// The delete runs synchronously on a pool task, and the reply is sent only after
        /// DeleteBackupSet returns.
        /// </summary>
        private static void HandleDeleteBackupSet(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.DeleteBackupSet(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete backup set", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        private static void HandleDeleteRestoreTask(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.DeleteRestoreTask(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete restore task", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete restore task:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }
        private static void HandlePauseBackupSet(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.PauseBackupSet(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to pause backup set", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to pause backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }
        private static void HandleResumeBackupSet(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.ResumeBackupSet(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to resume backup set", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to resume backup set:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }
        /// <summary>
        /// Like pause and resume, this passes Para straight to the manager and reports only success
        /// or failure.
        /// </summary>
        private static void HandleForceStartBackupSet(string CmdId, string Cmd, string Para) {
            Result wResult = ClientBackupMgr.ForceStartBackupSet(Para);
            if (wResult == null) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to force start", false);
                return;
            }
            if (!wResult.Success) {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to force start:" + wResult.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        /// <summary>
        /// Clears the end flag and builds a new pool, constructed with 5, before the thread starts,
        /// so the first ProcessCommand already has a pool. The thread is a foreground thread by
        /// default and keeps the process alive until Stop joins it.
        /// </summary>
        public void Start() {
            mEnd = false;
            mTaskProcessWorkers = new AsynTaskPool(5);
            ThreadStart ths = new ThreadStart(WorkerFunc);
            mWorkerThread = new Thread(ths);
            mWorkerThread.Start();
        }

        /// <summary>
        /// mEnd is set before the event is signaled, so the loop, when woken from WaitOne, sees the
        /// flag and returns. Join then waits for any poll in progress to come back before the
        /// thread and pool references are cleared.
        /// </summary>
        public void Stop() {
            mEnd = true;
            if (mWorkerThread != null) {
                mNotifyEvent.Set();
                mWorkerThread.Join();
                mWorkerThread = null;
            }
            mTaskProcessWorkers = null;
            GTrace.TraceI("[NodeRequestWorker]stopped");
        }


        private void WorkerFunc() {
            GTrace.TraceI("[NodeRequestWorker]WorkFunc");
            // Counter 40 is set to 0 at loop start, to 2 before each poll and to 1 after a failed
            // poll.
            TraceCounter.SetCounter(40, 0);
            while (!mEnd) {
                // While offline, non-SynoIntegrated clients sleep 5 seconds and retry without
                // polling. SynoIntegrated clients skip this check and both gates.
                if(TraceCounter.WOS_IS_OFFLINE && ClientOSEnv.ClientEnvType != EnvOSType.SynoIntegrated) {
                    GTrace.TraceE("[NodeRequestWorker]offline ignore\n");
                    CommonUtilsShared.Sleep(5000);
                    continue;
                } else if(ClientOSEnv.ClientEnvType != EnvOSType.SynoIntegrated && !TraceCounter.WOS_KEEP_CMD_CHANNLE) {
                    // Gate: when no command came in the last 120 seconds, wait up to 10 seconds
                    // for a notification. A timeout restarts the loop, which rechecks the offline
                    // state and mEnd. A notification refreshes mLastCmdTime and falls through to
                    // poll.
                    if (!IsActiveChannel()) {
                        if (mNotifyEvent.WaitOne(10000)) {
                            GTrace.TraceI("[NodeRequestWorker]notified\n");
                            mLastCmdTime = DateTime.Now;
                            if (mEnd) return;
                        } else continue;
                    }
                }

                TraceCounter.SetCounter(40, 2);
                NodeRequestResult wPollResult = PollRequest();
                // A null poll result is counted as a failure and retried after 2 seconds.
                if (wPollResult == null) {
                    GTrace.TraceE("[NodeRequestWorker]Poll failed\n");
                    TraceCounter.SetCounter(40, 1);
                    CommonUtilsShared.Sleep(2000);
                    continue;
                }

                if (!wPollResult.Success) {
                    // A failed result whose Cmd is "NOP" (any case) is a quiet empty poll and is
                    // neither logged nor counted. Every other failure, including an empty Cmd, is
                    // logged and counted. Both cases wait 2 seconds before polling again.
                    if (string.IsNullOrEmpty(wPollResult.Cmd) || string.Compare(wPollResult.Cmd, "NOP", true) != 0) {
                        GTrace.TraceE("[NodeRequestWorker]Poll failed:" + wPollResult.Reason);
                        TraceCounter.SetCounter(40, 1);
                    }
                    CommonUtilsShared.Sleep(2000);
                    continue;
                }
                ProcessCommand(wPollResult);
            }            
        }

        private bool IsActiveChannel() {
            // Active means the last command or notification was under 120 seconds ago. For
            // example, 90 seconds ago returns true and 150 seconds ago returns false.
            if ((DateTime.Now - mLastCmdTime).TotalSeconds < 120) return true;
            return false;
        }
        private void ProcessCommand(NodeRequestResult nrr) {
            // Empty and NOP commands return before mLastCmdTime is refreshed, so they do not keep
            // a gated channel active.
            if (string.IsNullOrEmpty(nrr.Cmd) || string.Compare(nrr.Cmd, "NOP", true) == 0) {
                System.Diagnostics.Trace.WriteLine("[cshell][NodeRequestWorker]ProcessCommand, ignore dummy command:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
                return;
            }
            if (string.IsNullOrEmpty(nrr.Cmd)) {
                GTrace.TraceE("[NodeRequestWorker]ProcessCommand:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
                return;
            }
            GTrace.TraceI("[NodeRequestWorker]ProcessCommand:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
            // Refreshing here, before dispatch, keeps the channel active for unmatched commands as
            // well as matched ones.
            mLastCmdTime = DateTime.Now;

            // Names not in the table are handled synchronously on the loop thread, so a slow
            // external handler delays the next poll.
            if (!mCmdMap.ContainsKey(nrr.Cmd)) {
                ClientOSEnv.HandleCloudProxyCmd(nrr.CmdId, nrr.Cmd, nrr.Para);
                return;
            }

            try {
                ProxyCommandHandler cmdH = mCmdMap[nrr.Cmd];
                if (cmdH == null) {
                    System.Diagnostics.Trace.WriteLine("[cshell][NodeRequestWorker]ProcessCommand, no handler:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
                }
                // Matched handlers run on the pool, so polling continues while a handler works. An
                // exception while queuing is traced, and the command is dropped without a reply.
                AsyncHandleCloudProxyCmd aCmd = new AsyncHandleCloudProxyCmd(cmdH, nrr.CmdId, nrr.Cmd, nrr.Para);
                mTaskProcessWorkers.AddTaskItem(aCmd);
            } catch (Exception e) {
                System.Diagnostics.Trace.WriteLine("[cshell][NodeRequestWorker]ProcessCommand,ex:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para + "," + e.ToString() );
            }
        }

        private void SendBackNodeResponse(string CmdId, string ResultText, bool Success) {
            // Sends the same reply call the static handlers use directly.
            NamespaceAPIBase.XANodeResponse(CmdId, ResultText, Success);
        }

        private NodeRequestResult PollRequest() {
            NodeRequestResult wResult = null;
            // WOS_IS_SYNCED is read once per poll and passed to XANodeRequest.
            bool isSynced = TraceCounter.WOS_IS_SYNCED;
            try {
                return NamespaceAPIBase.XANodeRequest(isSynced);
            } catch (Exception Ex) {
                GTrace.TraceE("[NodeRequestWorker][ex]" + Ex.ToString());
                // An exception becomes a fresh result object with the exception text as Reason, so
                // the loop receives a non-null result rather than the exception.
                wResult = new NodeRequestResult();
                wResult.Reason = Ex.ToString();

            }
            return wResult;
        }
    }
}
