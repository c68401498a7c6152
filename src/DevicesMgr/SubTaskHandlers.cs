using System;
using System.Collections.Generic;
using System.IO;
using user;

namespace PelleNex
{
    /*
     * What a ScheduledTask does with each subtask name the client queues. To the cloud (from the drive, attached
     * folders and backup sets): PUT (Para1 cloud path, Para2 the local or cache file, Para3 its modify time),
     * MKDIR, DELETEFILE, DELETEFOLDER (Para1 cloud path), MOVEFILE, MOVEFOLDER (Para1 new cloud path, Para2 old;
     * an attached folder's MOVEFILE, Para3 the local file).
     * From the cloud (attached folders, restore tasks): DOWNLOAD (Para1 cloud path, Para2 local file), LOCALDELETE,
     * LOCALDELETEFOLDER, LOCALCREATEFOLDER (Para1 local path), LOCALRENAMEFILE, LOCALRENAMEFOLDER, LOCALMOVEFOLDERFILES,
     * LOCALCOPYFOLDERFILES (Para1 new local path, Para2 old). A handler marks a failed subtask REJECTED with its reason
     * and a skipped one CANCELLED; one it leaves PROCESSING is done.
     */
    internal static class SubTaskHandlers
    {
        private static Dictionary<string, ScheduledSubTaskHandler> mHandlers = new Dictionary<string, ScheduledSubTaskHandler>(StringComparer.OrdinalIgnoreCase)
        {
            { "PUT", HandlePut },
            { "MKDIR", HandleMkdir },
            { "DELETEFILE", HandleDeleteFile },
            { "DELETEFOLDER", HandleDeleteFolder },
            { "MOVEFILE", HandleMove },
            { "MOVEFOLDER", HandleMove },
            { "DOWNLOAD", HandleDownload },
            { "LOCALDELETE", HandleLocalDelete },
            { "LOCALDELETEFOLDER", HandleLocalDeleteFolder },
            { "LOCALCREATEFOLDER", HandleLocalCreateFolder },
            { "LOCALRENAMEFILE", HandleLocalRenameFile },
            { "LOCALRENAMEFOLDER", HandleLocalMoveFolder },
            { "LOCALMOVEFOLDERFILES", HandleLocalMoveFolder },
            { "LOCALCOPYFOLDERFILES", HandleLocalCopyFolder },
        };

        // the drive's folders removed before their MKDIR ran, and when: CloudFileFCB.CommitDelete sends nothing for them
        private static Dictionary<string, DateTime> mRemovedDriveFolders = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public static void OnDriveFolderRemoved(string CloudPath)
        {
            lock (mRemovedDriveFolders)
                mRemovedDriveFolders[CloudPath] = DateTime.Now;
        }

        public static ScheduledSubTaskHandler GetHandler(string TaskName)
        {
            ScheduledSubTaskHandler h;
            return mHandlers.TryGetValue(TaskName ?? "", out h) ? h : null;
        }

        public static void Fail(SubTask st, string Reason)
        {
            st.TaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_REJECTED;
            st.Reason = string.IsNullOrEmpty(Reason) ? "failed" : Reason;
        }

        private static void Skip(SubTask st, string Reason)
        {
            st.TaskState = (int)SyncTaskStatus.SYNC_TASK_STATUS_CANCELLED;
            st.Reason = Reason;
        }

        // attached folders queue cloud paths without the leading '/'
        private static string CloudPathOf(string p)
        {
            return p.StartsWith("/") ? p : "/" + p;
        }

        private static bool CloudDone(SubTask st, Result r)
        {
            if (r != null && r.Success)
                return true;
            Fail(st, r == null ? "no answer from the cloud" : r.Reason);
            return false;
        }

        private static bool IsNotFound(Result r)
        {
            return r != null && !r.Success && (r.Reason == FAILED_REASON.FILE_NOT_FOUND.ToString() || r.Reason == FAILED_REASON.DIR_NOT_FOUND.ToString());
        }

        private static void HandlePut(SubTask st)
        {
            string cloudPath = CloudPathOf(st.Para1);
            if (!File.Exists(st.Para2))
            {
                // deleted or renamed since it was queued: what follows it in the queue says what became of it
                FileSysDB.UpdateItemUploading(cloudPath, 0);
                Skip(st, "local file not found:" + st.Para2);
                return;
            }
            if (!CloudDone(st, NamespaceAPI.UploadFile(cloudPath, st.Para2)))
                return;
            RecentItemsTable.AddLocalChange(cloudPath);
            FileSysDB.UpdateItemUploading(cloudPath, 0);
        }

        private static void HandleMkdir(SubTask st)
        {
            string cloudPath = CloudPathOf(st.Para1);
            DateTime removed;
            lock (mRemovedDriveFolders)
            {
                if (mRemovedDriveFolders.TryGetValue(cloudPath, out removed) && removed > st.CreateTime)
                {
                    Skip(st, "removed on the drive since it was queued:" + cloudPath);
                    return;
                }
            }
            if (!CloudDone(st, NamespaceAPI.CreateFolder(cloudPath)))
                return;
            RecentItemsTable.AddLocalChange(cloudPath);
            ClientFileSystem.OnDirectoryCreated(cloudPath);
        }

        private static void HandleDeleteFile(SubTask st)
        {
            string cloudPath = CloudPathOf(st.Para1);
            Result r = NamespaceAPI.DeleteFile(cloudPath);
            if (!IsNotFound(r) && !CloudDone(st, r))
                return;
            RecentItemsTable.AddLocalChange(cloudPath);
        }

        private static void HandleDeleteFolder(SubTask st)
        {
            string cloudPath = CloudPathOf(st.Para1);
            Result r = NamespaceAPI.DeleteFolder(cloudPath);
            if (!IsNotFound(r) && !CloudDone(st, r))
                return;
            RecentItemsTable.AddLocalChange(cloudPath);
        }

        private static void HandleMove(SubTask st)
        {
            string to = CloudPathOf(st.Para1);
            string from = CloudPathOf(st.Para2);
            Result r = NamespaceAPI.MoveFile(from, to);
            if (IsNotFound(r))
            {
                // the source never reached the cloud (its upload was skipped): send the attached folder's local file or the drive's cached file under the new name
                string cacheFile = string.Compare(st.TaskName, "MOVEFILE", true) != 0 ? null : File.Exists(st.Para3) ? st.Para3 : LocalCachedFile.GetFileCacheForUpload(to);
                if (string.IsNullOrEmpty(cacheFile))
                {
                    FileSysDB.UpdateItemUploading(to, 0);
                    Skip(st, "not in the cloud:" + from);
                    return;
                }
                GTrace.TraceW("[SubTask][move]" + from + " not in the cloud, upload " + to);
                r = NamespaceAPI.UploadFile(to, cacheFile);
            }
            if (!CloudDone(st, r))
                return;
            RecentItemsTable.AddLocalChange(from);
            RecentItemsTable.AddLocalChange(to);
            FileSysDB.UpdateItemUploading(to, 0);
        }

        private static void HandleDownload(SubTask st)
        {
            LocalOSFileSys.EnsureLocalDirExists(st.Para2, true);
            CloudDone(st, NamespaceAPI.DownloadFile(CloudPathOf(st.Para1), st.Para2));
        }

        private static void HandleLocalDelete(SubTask st)
        {
            if (File.Exists(st.Para1))
                File.Delete(st.Para1);
        }

        private static void HandleLocalDeleteFolder(SubTask st)
        {
            if (Directory.Exists(st.Para1))
                Directory.Delete(st.Para1, true);
        }

        private static void HandleLocalCreateFolder(SubTask st)
        {
            Directory.CreateDirectory(st.Para1);
        }

        private static void HandleLocalRenameFile(SubTask st)
        {
            if (File.Exists(st.Para2))
            {
                LocalOSFileSys.EnsureLocalDirExists(st.Para1, true);
                File.Move(st.Para2, st.Para1, true);
            }
            else if (!File.Exists(st.Para1))
            {
                Fail(st, "local file not found:" + st.Para2);
            }
        }

        private static void HandleLocalMoveFolder(SubTask st)
        {
            if (!Directory.Exists(st.Para2))
            {
                if (!Directory.Exists(st.Para1))
                    Fail(st, "local folder not found:" + st.Para2);
                return;
            }
            if (!Directory.Exists(st.Para1))
            {
                LocalOSFileSys.EnsureLocalDirExists(st.Para1, true);
                Directory.Move(st.Para2, st.Para1);
                return;
            }
            MergeFolder(st.Para2, st.Para1);
        }

        // moves the content of From into the existing folder To, then removes From
        private static void MergeFolder(string From, string To)
        {
            foreach (string f in Directory.GetFiles(From))
                File.Move(f, Path.Combine(To, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(From))
            {
                string target = Path.Combine(To, Path.GetFileName(d));
                if (Directory.Exists(target))
                    MergeFolder(d, target);
                else
                    Directory.Move(d, target);
            }
            Directory.Delete(From, true);
        }

        private static void HandleLocalCopyFolder(SubTask st)
        {
            if (!Directory.Exists(st.Para2))
            {
                Fail(st, "local folder not found:" + st.Para2);
                return;
            }
            CopyFolder(st.Para2, st.Para1);
        }

        private static void CopyFolder(string From, string To)
        {
            Directory.CreateDirectory(To);
            foreach (string f in Directory.GetFiles(From))
                File.Copy(f, Path.Combine(To, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(From))
                CopyFolder(d, Path.Combine(To, Path.GetFileName(d)));
        }
    }
}
