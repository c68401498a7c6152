/*
 * Tracks files checked out for editing on this client. CheckoutFile takes a distributed lock on
 * the server and then writes an entry for the path into the local file-system database under one
 * fixed directory. CheckinFile queues the cached copy for upload, releases the lock and deletes
 * that entry. GetAllPendingCheckinFiles lists the entries still present. Each path is stored as a
 * single key by turning every '/' into '|', and listing turns it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PelleNex
{
    public class PendingCheckInMgr
    {
        /// <summary>
        /// Status code used by every failed WOSRESULT these methods build; the reason text carries
        /// the detail.
        /// </summary>
        private const uint WR_E_UNEXPECTED = 0xDEAD0001u;

        /// <summary>
        /// Directory in the file-system database that holds one entry per checked-out file; a key
        /// is this prefix plus the path with '/' replaced by '|'.
        /// </summary>
        private static string checkOutsPath = "/43811DCD-8C5A-4EF9-B903-2EEA9CE88487/CheckOuts/";

        public static List<PendingCheckinFile> GetAllPendingCheckinFiles()
        {
            List<CloudFileInfo> files = FileSysDB.ListDir(checkOutsPath);
            List<PendingCheckinFile> ret = new List<PendingCheckinFile>();
            if (files == null || files.Count == 0)
                return ret;

            foreach (CloudFileInfo fi in files)
            {
                PendingCheckinFile pf = new PendingCheckinFile();
                pf.FileUri = fi.RecordName.Replace("|", "/");
                ret.Add(pf);
            }
            

            return ret;
        }

        public static bool isCheckedOut(string fullPath)
        {
            string key = checkOutsPath + fullPath.Replace("/", "|");
            CloudFileInfo fi = FileSysDB.GetCloudFileInfo(key, false);
            if (fi != null)
            {
                return true;
            }
            return false;
        }

        public static WOSRESULT CheckoutFile(string Uri)
        {
            Trace.WriteLine("[cshell][CheckoutFile]" + Uri);

            // A path with a drive letter becomes a rooted forward-slash path before it is locked
            // and stored, e.g. "C:\docs\a.txt" becomes "/docs/a.txt".
            if (Uri.IndexOf(":\\") == 1)
            {
                Uri = Uri.Substring(2);
                Uri = Uri.Replace("\\", "/");
            }

            var lockres = NamespaceAPIBase.XMLDistributedLockFileEx(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, Uri, ClientOSEnv.InstanceId, System.Net.Dns.GetHostName(), true, false);

            if (lockres == null)
            {
                Trace.WriteLine("[cshell][CheckoutFile][lock]failed: " + Uri);
                return new WOSRESULT(WR_E_UNEXPECTED, "failed to lock");
            }

            if (!lockres.Success)
            {
                string reasonex = lockres.Reason;
                // When the server gives a context for a refused lock, the message names both
                // Reason and Context; otherwise Reason is passed on unchanged.
                if (lockres.Context != null && lockres.Context != "")
                {
                    reasonex = "File is locked by " + lockres.Reason + " at " + lockres.Context;
                }
                Trace.WriteLine("[cshell][CheckoutFile][lock]failed: " + Uri + ", reason: " + reasonex);
                return new WOSRESULT(WR_E_UNEXPECTED, reasonex);
            }

            string key = checkOutsPath + Uri.Replace("/", "|");
            // The lock is taken before the entry is written; if the write fails the lock is
            // released again, so the server is not left holding a lock that has no local entry to
            // check it in with.
            if (FileSysDB.AddOrUpdateFileItem(key, "",
                (ulong)DateTime.Now.ToFileTime(),
                (ulong)DateTime.Now.ToFileTime(),
                (uint)System.IO.FileAttributes.Normal,
                0, 0, "", 0, null, false, false, 1))
            {
                return WOSRESULT.WR_SUCCESS;
            }
            Trace.WriteLine("[cshell][CheckoutFile][lock]failed: " + Uri);
            NamespaceAPIBase.XMLDistributedUnLockFileEx(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, Uri, ClientOSEnv.InstanceId);
            return new WOSRESULT(WR_E_UNEXPECTED, "failed to lock");
        }

        public static WOSRESULT CheckinFile(string Uri)
        {
            Trace.WriteLine("[cshell][CheckinFile]" + Uri);

            // Only a non-empty cached file is queued as a PUT, with its UTC write time in "u"
            // format and its size. The queuing happens before the unlock and stays in place even
            // if the unlock below fails.
            string localcachefn = LocalCachedFile.GetFileCacheForUpload(Uri);

            FileInfo fi = String.IsNullOrEmpty(localcachefn) ? null : new FileInfo(localcachefn);
            if (!String.IsNullOrEmpty(localcachefn) && fi.Exists && fi.Length > 0)
            {
                SyncTaskMgr.AddSyncTask("PUT", Uri, localcachefn, fi.LastWriteTime.ToUniversalTime().ToString("u"), fi.Length);
            }

            var lockres = NamespaceAPIBase.XMLDistributedUnLockFileEx(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, Uri, ClientOSEnv.InstanceId);

            if (lockres == null)
            {
                Trace.WriteLine("[cshell][CheckinFile][lock]failed:" + Uri);
                return new WOSRESULT(WR_E_UNEXPECTED, "failed to unlock");
            }

            if (!lockres.Success)
            {
                Trace.WriteLine("[cshell][CheckinFile][lock]failed: " + Uri + ", reason: " + lockres.Reason);
                return new WOSRESULT(WR_E_UNEXPECTED, lockres.Reason);
            }

            // The entry is deleted only after the server unlock succeeds, so a failed unlock
            // leaves the file listed as checked out.
            string key = checkOutsPath + Uri.Replace("/", "|");
            if (FileSysDB.DeleteFileItem(key))
            {
                return WOSRESULT.WR_SUCCESS;
            }

            Trace.WriteLine("[cshell][CheckinFile][lock]failed: " + Uri);
            return new WOSRESULT(WR_E_UNEXPECTED, "failed to unlock");
        }

    }
    public class PendingCheckinFile
    {
        public String FileUri { get; set; }
        public String FileExt { get; set; }
    }
}
