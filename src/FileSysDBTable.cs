using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace PelleNex
{
    /*
     * One partition of the file-system DB: a SQLite table in the client's database holding one row
     * per cloud path (the CloudFileInfo fields) of the containers that FileSysDB hashes to it.
     * Paths compare without case, as the cloud's do.
     */
    public class FileSysDBTable
    {
        private const string Columns = "FullPath, Container, RecordName, ETag, DTag, Version, dwFileAttributes, Size, CloudSize, SyncedOffset, "
            + "CreationTime, LastModifyTime, ChangeTime, LastAccessTime, CacheTime, State, Dirty, Uploading, Deleting, NewFile, Perms, Offline";
        private const uint FULL_PERMS = 120; // read | write | delete | list

        private string mTableName;
        private bool mClosed = false;
        private SqliteConnection mBatchConn = null; // the connection of ApplyDirChanges' transaction

        public FileSysDBTable(int Index)
        {
            mTableName = "filesys_db_" + Index;
        }

        public void InitializeSchema()
        {
            using (SqliteConnection conn = ClientDB.Connect())
            {
                ClientDB.Execute(conn, "CREATE TABLE IF NOT EXISTS " + mTableName + " ("
                    + "FullPath TEXT NOT NULL COLLATE NOCASE PRIMARY KEY, Container TEXT NOT NULL COLLATE NOCASE, RecordName TEXT NOT NULL, "
                    + "ETag TEXT, DTag TEXT, Version INTEGER NOT NULL DEFAULT 0, dwFileAttributes INTEGER NOT NULL DEFAULT 0, "
                    + "Size INTEGER NOT NULL DEFAULT 0, CloudSize INTEGER NOT NULL DEFAULT 0, SyncedOffset INTEGER NOT NULL DEFAULT 0, "
                    + "CreationTime INTEGER NOT NULL DEFAULT 0, LastModifyTime INTEGER NOT NULL DEFAULT 0, ChangeTime INTEGER NOT NULL DEFAULT 0, "
                    + "LastAccessTime INTEGER NOT NULL DEFAULT 0, CacheTime INTEGER NOT NULL DEFAULT 0, State INTEGER NOT NULL DEFAULT 0, "
                    + "Dirty INTEGER NOT NULL DEFAULT 0, Uploading INTEGER NOT NULL DEFAULT 0, Deleting INTEGER NOT NULL DEFAULT 0, "
                    + "NewFile INTEGER NOT NULL DEFAULT 0, Perms INTEGER NOT NULL DEFAULT 0, Offline INTEGER NOT NULL DEFAULT 0, VendorData BLOB)");
                ClientDB.Execute(conn, "CREATE INDEX IF NOT EXISTS " + mTableName + "_container ON " + mTableName + "(Container)");
            }
        }

        public void Close()
        {
            mClosed = true;
            GTrace.TraceI("[FileSysDB][close]" + mTableName);
        }

        public CloudFileInfo GetCloudFileInfo(string FullPath)
        {
            List<CloudFileInfo> rows = Query("SELECT " + Columns + " FROM " + mTableName + " WHERE FullPath=$0", Key(FullPath));
            if (rows == null || rows.Count == 0)
                return null;
            return rows[0];
        }

        public List<string> GetOfflineFolders()
        {
            if (mClosed)
                return null;
            try
            {
                List<string> result = new List<string>();
                using (SqliteConnection conn = ClientDB.Connect())
                using (SqliteCommand cmd = ClientDB.Command(conn, "SELECT FullPath FROM " + mTableName + " WHERE Offline<>0"))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        result.Add(r.GetString(0));
                }
                return result;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDB][offline]" + mTableName + ", ex:" + ex.Message);
                return null;
            }
        }

        public bool IsPartitioned()
        {
            return true;
        }

        public List<CloudFileInfo> ListDir(string Container)
        {
            List<CloudFileInfo> rows = Query("SELECT " + Columns + " FROM " + mTableName + " WHERE Container=$0 ORDER BY RecordName", ContainerKey(Container));
            return rows ?? new List<CloudFileInfo>();
        }

        // applies the differences between the cloud listing of Container and its rows
        public void ApplyDirChanges(string Container, List<CloudFileInfo> OpList)
        {
            if (mClosed)
                return;
            try
            {
                using (SqliteConnection conn = ClientDB.Connect())
                {
                    ClientDB.Execute(conn, "BEGIN IMMEDIATE");
                    mBatchConn = conn;
                    try
                    {
                        ApplyChanges(ContainerKey(Container), OpList);
                        ClientDB.Execute(conn, "COMMIT");
                    }
                    catch (Exception)
                    {
                        ClientDB.Execute(conn, "ROLLBACK");
                        throw;
                    }
                    finally
                    {
                        mBatchConn = null;
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDB][apply]" + mTableName + "," + Container + ", ex:" + ex.Message);
            }
        }

        private void ApplyChanges(string container, List<CloudFileInfo> OpList)
        {
            foreach (CloudFileInfo info in OpList)
            {
                if (info == null || string.IsNullOrEmpty(info.RecordName))
                    continue;
                string fullPath = container + info.RecordName;
                if (info.Operation == CloudInfoOps.Delete)
                {
                    GTrace.TraceI("[FileSysDB][apply][delete]" + fullPath);
                    DeleteItem(fullPath);
                    continue;
                }

                CloudFileInfo existing = GetCloudFileInfo(fullPath);
                if (existing == null)
                {
                    GTrace.TraceI("[FileSysDB][apply][new]" + fullPath + ", size:" + info.Size + ", attr:" + info.dwFileAttributes + ", perm:" + info.Perms);
                    Exec("INSERT INTO " + mTableName + "(FullPath, Container, RecordName, ETag, dwFileAttributes, Size, CloudSize, CreationTime, LastModifyTime, "
                        + "ChangeTime, LastAccessTime, Perms) VALUES($0, $1, $2, $3, $4, $5, $5, $6, $7, $7, $7, $8)",
                        fullPath, container, info.RecordName, info.ETag, (long)info.dwFileAttributes, (long)info.Size,
                        (long)info.CloudCreationTime, (long)info.LastModifyTime, (long)info.Perms);
                }
                else if (!existing.IsFolder && (existing.IsDirty || existing.IsUploading))
                {
                    // the local version is newer than the cloud's until it has been uploaded
                    GTrace.TraceW("[FileSysDB][apply][update][skip]" + fullPath + ", dirty:" + existing.Dirty + ", uploading:" + existing.Uploading);
                }
                else
                {
                    GTrace.TraceI("[FileSysDB][apply][update]" + fullPath + ", size:" + info.Size + ", attr:" + info.dwFileAttributes + ", perm:" + info.Perms);
                    UpdateFromCloud(fullPath, existing, info.ETag, info.CloudCreationTime, info.LastModifyTime, info.dwFileAttributes, info.Size, info.Perms);
                    Exec("UPDATE " + mTableName + " SET FullPath=$0, RecordName=$1 WHERE FullPath=$0", fullPath, info.RecordName);
                }
            }
        }

        public bool InsertFileItem(string FileName, ulong CreateTime, ulong LastUpdateTime, ulong Version, uint FileAttr, ulong FileSize, string ETag, byte[] VendorData)
        {
            string fullPath = Key(FileName);
            string name = CloudPath.GetRelName(fullPath);
            if (string.IsNullOrEmpty(name))
                return false;
            return Exec("INSERT INTO " + mTableName + "(FullPath, Container, RecordName, ETag, Version, dwFileAttributes, Size, CreationTime, LastModifyTime, "
                + "ChangeTime, LastAccessTime, Perms, VendorData) VALUES($0, $1, $2, $3, $4, $5, $6, $7, $8, $8, $8, $9, $10)",
                fullPath, ContainerKey(CloudPath.GetContainer(fullPath)), name, ETag, (long)Version, (long)FileAttr, (long)FileSize,
                (long)CreateTime, (long)LastUpdateTime, (long)FULL_PERMS, VendorData) > 0;
        }

        public bool DeleteItem(string FileName)
        {
            return Exec("DELETE FROM " + mTableName + " WHERE FullPath=$0", Key(FileName)) > 0;
        }

        public bool UpdateItemChangeVer(string FileName, ulong Version)
        {
            return Exec("UPDATE " + mTableName + " SET Version=$1 WHERE FullPath=$0", Key(FileName), (long)Version) > 0;
        }

        // FromCloud: the cloud's version of the item; a changed content makes the cache stale.
        // The local state (dirty, uploading, cache state) is otherwise left alone.
        public bool UpdateFileItem(string FileName, string ETag, ulong CreateTime, ulong LastUpdateTime, uint FileAttr, ulong FileSize, ulong Version, string DTag, uint Perms, bool FromCloud)
        {
            string fullPath = Key(FileName);
            CloudFileInfo existing = GetCloudFileInfo(fullPath);
            if (existing == null)
                return false;
            if (FromCloud)
            {
                if (!UpdateFromCloud(fullPath, existing, ETag, CreateTime, LastUpdateTime, FileAttr, FileSize, Perms))
                    return false;
            }
            else if (Exec("UPDATE " + mTableName + " SET ETag=$1, CreationTime=$2, LastModifyTime=$3, ChangeTime=$3, LastAccessTime=$3, "
                + "dwFileAttributes=$4, Size=$5, Perms=$6 WHERE FullPath=$0",
                fullPath, ETag, (long)CreateTime, (long)LastUpdateTime, (long)FileAttr, (long)FileSize, (long)Perms) == 0)
            {
                return false;
            }
            return Exec("UPDATE " + mTableName + " SET Version=$1, DTag=$2 WHERE FullPath=$0", fullPath, (long)Version, DTag) > 0;
        }

        public bool UpdateItemDeleting(string FileName, uint Deleting)
        {
            return Exec("UPDATE " + mTableName + " SET Deleting=$1 WHERE FullPath=$0", Key(FileName), (long)Deleting) > 0;
        }

        public bool UpdateItemUploading(string FileName, uint Uploading)
        {
            return Exec("UPDATE " + mTableName + " SET Uploading=$1 WHERE FullPath=$0", Key(FileName), (long)Uploading) > 0;
        }

        public bool UpdateItemVendorData(string FileName, byte[] Data)
        {
            return Exec("UPDATE " + mTableName + " SET VendorData=$1 WHERE FullPath=$0", Key(FileName), Data) > 0;
        }

        public bool UpdateItemOfflineflag(string FileName, uint Flag)
        {
            return Exec("UPDATE " + mTableName + " SET Offline=$1 WHERE FullPath=$0", Key(FileName), (long)Flag) > 0;
        }

        public bool SetFileBasicInfo(string FileName, ulong CreateTime, ulong LastUpdateTime, uint FileAttr)
        {
            return Exec("UPDATE " + mTableName + " SET CreationTime=$1, LastModifyTime=$2, ChangeTime=$2, dwFileAttributes=$3 WHERE FullPath=$0",
                Key(FileName), (long)CreateTime, (long)LastUpdateTime, (long)FileAttr) > 0;
        }

        // the FCB's cache state when it closes; CacheTime 0 keeps the stored one. LastOffset is the
        // same synced offset in every caller and has no column of its own.
        public bool SyncOnClose(string FileName, long Offset, uint Dirty, uint State, long LastOffset, long Size, long CacheTime)
        {
            if (CacheTime != 0)
                return Exec("UPDATE " + mTableName + " SET SyncedOffset=$1, Dirty=$2, State=$3, Size=$4, CacheTime=$5 WHERE FullPath=$0",
                    Key(FileName), Offset, (long)Dirty, (long)State, Size, CacheTime) > 0;
            return Exec("UPDATE " + mTableName + " SET SyncedOffset=$1, Dirty=$2, State=$3, Size=$4 WHERE FullPath=$0",
                Key(FileName), Offset, (long)Dirty, (long)State, Size) > 0;
        }

        public bool UpdateItemCacheTime(string FileName, long Ticks)
        {
            return Exec("UPDATE " + mTableName + " SET CacheTime=$1 WHERE FullPath=$0", Key(FileName), Ticks) > 0;
        }

        // the cloud's attributes of an item; a content that changed since it was cached resets the cache state
        private bool UpdateFromCloud(string FullPath, CloudFileInfo Existing, string ETag, ulong CreateTime, ulong LastUpdateTime, uint FileAttr, ulong FileSize, uint Perms)
        {
            bool changed = !Existing.IsFolder && (Existing.Size != FileSize
                || (!string.IsNullOrEmpty(Existing.ETag) && (Existing.ETag != ETag || Existing.LastModifyTime != LastUpdateTime)));
            if (changed && Existing.State != FCBState.FCB_STATE_NONE)
            {
                GTrace.TraceW("[FileSysDB][cache][stale]" + FullPath + ", size:" + Existing.Size + "=>" + FileSize + ", etag:" + Existing.ETag + "=>" + ETag);
                Exec("UPDATE " + mTableName + " SET State=$1, SyncedOffset=0 WHERE FullPath=$0", FullPath, (long)FCBState.FCB_STATE_NONE);
            }
            return Exec("UPDATE " + mTableName + " SET ETag=$1, CreationTime=$2, LastModifyTime=$3, ChangeTime=$3, LastAccessTime=$3, "
                + "dwFileAttributes=$4, Size=$5, CloudSize=$5, Perms=$6 WHERE FullPath=$0",
                FullPath, ETag, (long)CreateTime, (long)LastUpdateTime, (long)FileAttr, (long)FileSize, (long)Perms) > 0;
        }

        private int Exec(string Sql, params object[] Args)
        {
            if (mClosed)
                return 0;
            SqliteConnection conn = null;
            try
            {
                conn = mBatchConn ?? ClientDB.Connect();
                return ClientDB.Execute(conn, Sql, Args);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDB][exec]" + mTableName + "," + Sql + "," + (Args.Length > 0 ? Args[0] : "") + ", ex:" + ex.Message);
                // inside ApplyDirChanges' transaction the failure rolls it back
                if (mBatchConn != null)
                    throw;
                return 0;
            }
            finally
            {
                if (conn != null && conn != mBatchConn)
                    conn.Dispose();
            }
        }

        private List<CloudFileInfo> Query(string Sql, params object[] Args)
        {
            if (mClosed)
                return null;
            SqliteConnection conn = null;
            try
            {
                List<CloudFileInfo> result = new List<CloudFileInfo>();
                conn = mBatchConn ?? ClientDB.Connect();
                using (SqliteCommand cmd = ClientDB.Command(conn, Sql, Args))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        CloudFileInfo info = new CloudFileInfo();
                        info.RecordName = r.GetString(2);
                        info.ETag = ClientDB.Text(r, 3);
                        info.dwFileAttributes = (uint)r.GetInt64(6);
                        info.Size = (ulong)r.GetInt64(7);
                        info.CloudSize = (ulong)r.GetInt64(8);
                        info.SyncedOffset = (ulong)r.GetInt64(9);
                        info.CreationTime = (ulong)r.GetInt64(10);
                        info.LastModifyTime = (ulong)r.GetInt64(11);
                        info.ChangeTime = r.GetInt64(12);
                        info.LastAccessTime = r.GetInt64(13);
                        info.CacheTime = r.GetInt64(14);
                        info.State = (uint)r.GetInt64(15);
                        info.Dirty = (uint)r.GetInt64(16);
                        info.Uploading = (uint)r.GetInt64(17);
                        info.Deleting = (uint)r.GetInt64(18);
                        info.NewFile = (uint)r.GetInt64(19);
                        info.Perms = (uint)r.GetInt64(20);
                        result.Add(info);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDB][query]" + mTableName + "," + Sql + "," + (Args.Length > 0 ? Args[0] : "") + ", ex:" + ex.Message);
                return null;
            }
            finally
            {
                if (conn != null && conn != mBatchConn)
                    conn.Dispose();
            }
        }

        // a row's key: the cloud path without a trailing "/"
        private static string Key(string FullPath)
        {
            if (string.IsNullOrEmpty(FullPath))
                return "/";
            string p = FullPath.TrimEnd('/');
            return p.Length == 0 ? "/" : p;
        }

        // a container as ListDir is given it: ending with "/"
        private static string ContainerKey(string Container)
        {
            if (string.IsNullOrEmpty(Container) || Container == "/")
                return "/";
            return Container.EndsWith("/") ? Container : Container + "/";
        }
    }
}
