using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    public enum FileLockMode { FileLockedByMe, FileLockedByOtherUser }

    // One file lock as the lock lists show it.
    public class FileLock
    {
        public string FileUri { get; set; }
        public string FileNameOnly { get; set; }
        public string FileExt { get; set; }
        public FileLockMode LockMode { get; set; }
        public string LockProcess { get; set; }
        public string LockUserName { get; set; }
        public int LockedMinutesAgo { get; set; }
    }

    /*
     * The cloud locks that this device holds (table FileLocks in the client's SQLite file): written where the
     * cloud client takes a lock and removed where it releases one, listed by FileLockMgr.GetAllLockedFilesFromThisBox.
     */
    public class FileLocksTable
    {
        private const string CreateSql = "CREATE TABLE IF NOT EXISTS FileLocks (Path TEXT PRIMARY KEY COLLATE NOCASE, Mode TEXT, LockTime INTEGER)";

        private SqliteConnection mConn;

        public FileLocksTable()
        {
            mConn = ClientDB.Connect(CreateSql);
        }

        public List<FileLock> GetAllRecords()
        {
            List<FileLock> list = new List<FileLock>();
            lock (this)
            {
                using (SqliteCommand cmd = ClientDB.Command(mConn, "SELECT Path, Mode, LockTime FROM FileLocks ORDER BY LockTime"))
                using (SqliteDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string path = rd.GetString(0);
                        FileLock fl = new FileLock();
                        fl.FileUri = path;
                        fl.FileNameOnly = Path.GetFileName(path);
                        fl.FileExt = Path.GetExtension(path);
                        fl.LockMode = FileLockMode.FileLockedByMe;
                        fl.LockProcess = ClientDB.Text(rd, 1);
                        fl.LockUserName = ClientOSEnv.SessionUserName;
                        fl.LockedMinutesAgo = (int)Math.Round((DateTime.UtcNow - new DateTime(rd.GetInt64(2), DateTimeKind.Utc)).TotalMinutes);
                        list.Add(fl);
                    }
                }
            }
            return list;
        }

        public void Close()
        {
            lock (this)
            {
                if (mConn != null)
                {
                    mConn.Dispose();
                    mConn = null;
                }
            }
        }

        // a lock taken (or refreshed) by this device; Mode is "lock" or "checkout"
        internal static void AddLock(string CloudPath, string Mode)
        {
            try
            {
                using (SqliteConnection conn = ClientDB.Connect(CreateSql))
                {
                    ClientDB.Execute(conn, "INSERT INTO FileLocks (Path, Mode, LockTime) VALUES ($0, $1, $2) "
                        + "ON CONFLICT(Path) DO UPDATE SET Mode = CASE WHEN Mode = 'checkout' THEN Mode ELSE excluded.Mode END",
                        CloudPath, Mode, DateTime.UtcNow.Ticks);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileLocks][add]" + CloudPath + "," + ex.Message);
            }
        }

        internal static void RemoveLock(string CloudPath)
        {
            try
            {
                using (SqliteConnection conn = ClientDB.Connect(CreateSql))
                {
                    ClientDB.Execute(conn, "DELETE FROM FileLocks WHERE Path = $0", CloudPath);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileLocks][remove]" + CloudPath + "," + ex.Message);
            }
        }
    }
}
