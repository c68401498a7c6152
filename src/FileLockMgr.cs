/*
 * Builds lists of file locks from two sources. GetAllLockedFiles parses the distributed lock
 * entries that NamespaceAPIBase returns for the current access point and session.
 * GetAllLockedFilesFromThisBox reads a local FileLocksTable and keeps the records held by this
 * machine. Start creates that table and Stop closes it, so Start must run first. UnlockFile
 * releases one distributed lock through the same API.
 */
using System;
using System.Collections.Generic;

namespace PelleNex
{
    public class FileLockMgr
    {
        public static List<FileLock> GetAllLockedFiles()
        {
            List<FileLock> Lockedfiles = new List<FileLock>();

            List<user.NamedValue> FileLocks = NamespaceAPIBase.GetDistributedLocks(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken);
            if (FileLocks != null)
            {
                foreach (user.NamedValue fileLock in FileLocks)
                {
                    // Each lock name must split into exactly two parts on ':', an instance id and
                    // then the file URI; a URI that itself contains a colon gives more parts, and
                    // the entry is skipped.
                    string[] FileName = fileLock.Name.Split(new char[] { ':' });
                    if (FileName.Length != 2)
                    {
                        continue;
                    }

                    string InstanceId = FileName[0];
                    string FileUri = FileName[1];

                    // The value is a newline-separated record. Index 1 is read as the holder's
                    // machine name, 2 as the user name, 3 as the lock time and 5 as the ownership
                    // tag, so a record with fewer than six lines is skipped.
                    string[] LockInfos = fileLock.Value.Split(new char[] { '\n' });
                    if (LockInfos.Length < 6)
                    {
                        continue;
                    }

                    FileLock Lockedfile = new FileLock();
                    Lockedfile.FileUri = FileUri;

                    Lockedfile.FileNameOnly = System.IO.Path.GetFileName(FileUri);
                    Lockedfile.FileExt = System.IO.Path.GetExtension(FileUri);

                    // Both comparisons are ordinal and case-sensitive.
                    if ("ownedlock".Equals(LockInfos[5]) && System.Environment.MachineName.Equals(LockInfos[1]))
                    {
                        Lockedfile.LockMode = FileLockMode.FileLockedByMe;
                    }
                    else
                    {
                        Lockedfile.LockMode = FileLockMode.FileLockedByOtherUser;
                    }

                    Lockedfile.LockProcess = LockInfos[1];
                    Lockedfile.LockUserName = LockInfos[2];

                    DateTime LockTime = DateTime.Now;
                    if (!DateTime.TryParse(LockInfos[3], out LockTime))
                        LockTime = DateTime.Now;

                    DateTime ServerTime = DateTime.Now;
                    TimeSpan ts = ServerTime - LockTime;

                    // A lock time later than now would give a negative span; it is replaced by 10
                    // ticks, which rounds to 0 minutes.
                    if (ServerTime.Ticks < LockTime.Ticks)
                    {
                        ts = new TimeSpan(10);
                    }

                    // Math.Round with no mode rounds halves to even: 90 seconds is 1.5 minutes and
                    // becomes 2, while 150 seconds is 2.5 and also becomes 2.
                    Lockedfile.LockedMinutesAgo = Convert.ToInt32(Math.Round(ts.TotalMinutes, 0));

                    Lockedfiles.Add(Lockedfile);
                }
            }

            return Lockedfiles;
        }

        public static List<FileLock> GetAllLockedFilesFromThisBox()
        {
            List<FileLock> Lockedfiles = mLocksTable.GetAllRecords();

            // A null or empty result is returned unchanged, so callers may receive null.
            if (Lockedfiles == null || Lockedfiles.Count == 0)
                return Lockedfiles;

            List<FileLock> Lockedfiles_writing = new List<FileLock>();
            foreach (FileLock fl in Lockedfiles)
            {
                if (fl.LockMode == FileLockMode.FileLockedByMe)
                    Lockedfiles_writing.Add(fl);
            }

            return Lockedfiles_writing;
        }

        public static string UnlockFile(string Path)
        {
            user.Result res = NamespaceAPIBase.UnlockDistributedLock(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, ClientOSEnv.InstanceId, Path);
            if (res != null)
            {
                // A null result, a failed call or an empty reason all give an empty string.
                if (res.Success)
                {
                    if (res.Reason != "")
                    {
                        return res.Reason;
                    }
                }
            }

            return "";
        }

        public static void Start()
        {
            mLocksTable = new FileLocksTable();
        }

        public static void Stop()
        {
            if (mLocksTable != null)
            {
                mLocksTable.Close();
                mLocksTable = null;
            }
        }

        public static bool IsFileLocked(string FileName)
        {
            return false;
        }

        private static FileLocksTable mLocksTable = null;
    }
}
