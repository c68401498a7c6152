/*
 * Spreads file-system metadata records over a fixed array of ten FileSysDBTable instances and
 * picks the table from a case-folded byte-sum hash of the item's container path, so every call
 * about one container goes to the same table. Initialize must run before any other member, since
 * they all index the array it creates; UnInitialize closes every table and clears the array. Each
 * read or write locks the chosen table object, so calls on one table are serialized while calls on
 * different tables do not block each other. Offline folders come both from a newline-separated
 * settings string and from the tables.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PelleNex
{
    public class FileSysDB
    {
        public static void Initialize()
        {
            mFileSysDBTables = new FileSysDBTable[mTableCount];
            for (int i = 0; i < mTableCount; i++)
            {
                mFileSysDBTables[i] = new FileSysDBTable(i);
                if(ClientOSEnv.DotNetOnlyClient)
                    mFileSysDBTables[i].InitializeSchema();
            }
        }

        public static void UnInitialize()
        {
            if (mFileSysDBTables == null)
                return;

            foreach (FileSysDBTable ft in mFileSysDBTables)
            {
                ft.Close();
            }

            mFileSysDBTables = null;
        }

        public static CloudFileInfo GetCloudFileInfo(String FullPath, bool IncludDeleting = false)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FullPath);
            lock (ft)
            {
                CloudFileInfo cfi = ft.GetCloudFileInfo(FullPath);
                // Records with a non-zero Deleting flag are reported as null unless IncludDeleting
                // is true.
                if (cfi != null && cfi.Deleting > 0 && !IncludDeleting)
                {
                    GTrace.TraceI("[FileSysDB][GetInfo][deleting]" + FullPath);
                    cfi = null;
                }
                return cfi;
            }
        }

        public static List<user.NamedValue> GetOfflineFolders()
        {
            List<user.NamedValue> result = new List<user.NamedValue>();

            string LocalFolders = WOSSettings.GetString("DomainOfflineFolderList");
            if (!string.IsNullOrEmpty(LocalFolders))
            {
                // Blank entries, such as one left by a trailing newline, are skipped, and each
                // folder is stored as both Name and Value.
                string[] Folders = LocalFolders.Split(new char[] { '\n' });
                foreach (string Folder in Folders)
                {
                    if (string.IsNullOrEmpty(Folder))
                    {
                        continue;
                    }

                    user.NamedValue NameVal = new user.NamedValue();
                    NameVal.Name = Folder;
                    NameVal.Value = Folder;
                    result.Add(NameVal);
                }
            }

            // Duplicates are not removed, so a folder that is in both the settings and a table
            // appears twice.
            foreach (FileSysDBTable ft in mFileSysDBTables)
            {
                List<String> RetVal = null;
                lock (ft)
                {
                    RetVal = ft.GetOfflineFolders();
                }

                if (RetVal != null)
                {
                    foreach (String FileUri in RetVal)
                    {
                        user.NamedValue NameVal = new user.NamedValue();
                        NameVal.Name = FileUri;
                        NameVal.Value = FileUri;

                        result.Add(NameVal);
                    }
                }

                // The loop stops after the first table that reports it is not partitioned, so
                // later tables are not read.
                if (!ft.IsPartitioned())
                {
                    break;
                }
            }
            return result;
        }

        public static bool IsOffline(string FullPath)
        {
            // Reads the settings and queries the tables again on every call.
            List<user.NamedValue> offlineFolders = GetOfflineFolders();
            if (offlineFolders == null || offlineFolders.Count == 0)
                return false;

            foreach (user.NamedValue nameVal in offlineFolders)
            {
                // Both sides lose their slashes and get one trailing slash. So /docs/a.txt becomes
                // docs/a.txt/ and matches folder /docs/ (docs/) but not /docs2/x. A folder named /
                // becomes an empty prefix that matches every path, and the match is
                // case-sensitive.
                if ((FullPath.Trim(new char[]{'/'}) + "/").StartsWith((nameVal.Name.Trim(new char[]{'/'}) + "/").TrimStart('/')))
                    return true;
            }

            return false;
        }
        public static List<CloudFileInfo> ListDir(String Container)
        {
            // The container reaches the table in normalized form: empty means the root, and other
            // values get a trailing slash.
            if (String.IsNullOrEmpty(Container))
                Container = "/";
            else if (!Container.EndsWith("/"))
                Container += "/";

            FileSysDBTable ft = GetFileSysDBTableByContainer(Container);
            lock (ft)
            {
                return ft.ListDir(Container);
            }
        }

        public static void ApplyDirChanges(String Container, List<CloudFileInfo> OpList)
        {
            // Same normalization as ListDir.
            if (String.IsNullOrEmpty(Container))
                Container = "/";
            else if (!Container.EndsWith("/"))
                Container += "/";

            FileSysDBTable ft = GetFileSysDBTableByContainer(Container);
            lock (ft)
            {
                ft.ApplyDirChanges(Container, OpList);
            }
        }

        public static bool AddOrUpdateFileItem(String FileName, String ETag, UInt64 CreateTime, UInt64 LastUpdateTime,
                    UInt32 FileAttr, UInt64 FileSize, UInt64 Version, String DTag, UInt32 Perms, Byte[] VendorData, bool FromCloud, bool Offlined, UInt32 Uploading)
        {
            GTrace.TraceI("[FileSysDB][set]" + FileName + ", Size:" + FileSize + ", uploading:"  
                + Uploading + ", perm:" + Perms + ", attr:" + FileAttr);

            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                CloudFileInfo existingItem = ft.GetCloudFileInfo(FileName);
                if (existingItem == null)
                {
                    // A missing record is first inserted with zeroed times and no tags and then
                    // filled in by UpdateFileItem below; a failed insert returns false.
                    if (!ft.InsertFileItem(FileName, 0, 0, 0, FileAttr, FileSize, null, null))
                        return false;
                }
                else
                {
                    // 可能由于WibdowsFileSystem没有及时更新，导致在大小写有变化时导入失败。
                    // 这里进行一次数据库数据重建。
                    string relname = CloudPath.GetRelName(FileName);
                    // The record is rebuilt only when the stored name and the relative name are
                    // equal ignoring case but differ in case, for example Report.txt stored for
                    // report.txt. If the delete fails, the old record stays and is updated in
                    // place.
                    if (String.Compare(existingItem.RecordName, relname) != 0 && String.Compare(existingItem.RecordName, relname, true) == 0)
                    {
                        if (ft.DeleteItem(FileName))
                        {
                            if (!ft.InsertFileItem(FileName, 0, 0, 0, FileAttr, FileSize, null, null))
                                return false;
                        }
                    }
                }

                //如果正在上传中,则不同步版本好,直接返回
                if (existingItem != null && !existingItem.IsFolder)
                {
                    // existingItem is the record read before any rebuild above. For a file that is
                    // uploading, dirty or new, only the change version is recorded; the rest of
                    // its metadata is left as it is and the call returns true.
                    if (existingItem.IsUploading||existingItem.IsDirty||existingItem.IsNew)
                    {
                        ft.UpdateItemChangeVer(FileName, Version);//非UI线程更新
                        return true;
                    }
                    //uiPackFL lock 的文件，不要更新时间戳
                    if (FromCloud
                        && existingItem.LastModifyTime != LastUpdateTime
                        && FileLockMgr.IsFileLocked(FileName)
                        )
                    {
                        ft.UpdateItemChangeVer(FileName, Version);//非UI线程更新
                        return true;
                    }
                }


                // A successful update also clears the Deleting flag, so GetCloudFileInfo shows the
                // item again. It overwrites the uploading state, and the vendor data when one is
                // given.
                if (ft.UpdateFileItem(FileName, ETag, CreateTime, LastUpdateTime, FileAttr, FileSize, Version, DTag, Perms, FromCloud))
                {
                    GTrace.TraceI("[FileSysDB][set]" + FileName + ", deleteing=0");

                    ft.UpdateItemDeleting(FileName, 0);
                    ft.UpdateItemUploading(FileName, Uploading);
                    if (VendorData != null)
                        ft.UpdateItemVendorData(FileName, VendorData);

                    return true;
                }
            }

            // Reached when UpdateFileItem fails.
            return false;
        }

        public static bool DeleteFileItem(String FileName)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                GTrace.TraceI("[FileSysDB][delete]" + FileName);
                return ft.DeleteItem(FileName);
            }
        }
        public static bool UpdateItemDeleting(String FileName, UInt32 Deleting)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                GTrace.TraceI("[FileSysDB][setdelete]" + FileName + "," + Deleting);
                return ft.UpdateItemDeleting(FileName, Deleting);
            }
        }
        public static bool UpdateItemUploading(String FileName, UInt32 Uploading)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                GTrace.TraceI("[FileSysDB][setuploading]" + FileName + "," + Uploading);
                return ft.UpdateItemUploading(FileName, Uploading);
            }
        }

        public static bool UpdateItemOfflineflag(String FileName, UInt32 Flag)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                GTrace.TraceI("[FileSysDB][UpdateItemOfflineflag]" + FileName + "," + Flag);
                return ft.UpdateItemOfflineflag(FileName, Flag);
            }
        }

        public static bool SetFileBasicInfo(String FileName, UInt64 CreateTime, UInt64 LastUpdateTime, UInt32 FileAttr)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                GTrace.TraceI("[FileSysDB][setinfo]" + FileName + "," + LastUpdateTime + ", attr:" + FileAttr);
                return ft.SetFileBasicInfo(FileName, CreateTime, LastUpdateTime, FileAttr);
            }
        }

        /////////当文件从cache->cloud 拷贝结束后调用 通知 cache-> cloud拷贝成功/////////////////////////////
        public static bool SyncOnClose(String FileName,
                long Offset, UInt32 Dirty,
                UInt32 State, long LastOffset, long Size, long CacheTime)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                return ft.SyncOnClose(FileName, Offset, Dirty, State, LastOffset, Size, CacheTime);
            }
        }

        public static bool DeleteOfflineFolder(string FileName)
        {
            StringBuilder Folders = new StringBuilder("", 1024);
            bool bFind = false;
            string LocalFolders = WOSSettings.GetString("DomainOfflineFolderList");
            if (!string.IsNullOrEmpty(LocalFolders))
            {
                string[] listFolders = LocalFolders.Split(new char[] { '\n' });
                foreach (string strFolder in listFolders)
                {
                    if (string.IsNullOrEmpty(strFolder))
                    {
                        continue;
                    }

                    // Entries equal to FileName ignoring case, under the current culture, are
                    // dropped, and the other non-empty entries are joined again with newlines;
                    // blank entries from the old string are not kept.
                    if (!strFolder.Equals(FileName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (Folders.Length > 0)
                        {
                            Folders.Append('\n');
                        }
                        Folders.Append(strFolder);
                    }
                    else
                    {
                        bFind = true;
                    }
                }
            }

            // The setting is rewritten only when the folder was found there. Otherwise FileName is
            // deleted as a database record, and that delete's result is returned.
            if (bFind)
            {
                WOSSettings.SetString("DomainOfflineFolderList", Folders.ToString());
            }
            else
            {
                bFind = FileSysDB.DeleteFileItem(FileName);
            }
            return bFind;
        }

        public static bool UpdateItemCacheTime(String FileName, DateTime cachetime)
        {
            FileSysDBTable ft = GetFileSysDBTableByFullPath(FileName);
            lock (ft)
            {
                GTrace.TraceI("[FileSysDB][updatecachetime]" + FileName + "," + cachetime.ToLocalTime());
                // Stores the DateTime ticks as passed, with no conversion of kind; only the trace
                // shows local time.
                return ft.UpdateItemCacheTime(FileName, cachetime.Ticks); 
            }
        }

        private static FileSysDBTable GetFileSysDBTableByFullPath(String FullPath)
        {
            // Routes by the path's container, so a file's record is kept in the table chosen for
            // that container.
            return GetFileSysDBTableByContainer(CloudPath.GetContainer(FullPath));
        }

        private static FileSysDBTable GetFileSysDBTableByContainer(String Container)
        {
            UInt32 HashVal = 0;
            // Empty input also becomes /, which matches the root normalization in ListDir.
            if (!Container.EndsWith("/") && Container != "/")
                Container += "/";

            byte[] ContainerBytes= Encoding.UTF8.GetBytes(Container);

            // Sums the UTF-8 bytes with ASCII A-Z folded to lower case, so names that differ only
            // in ASCII case share a table. For example, /a/ is 47+97+47 = 191 and /A/ is
            // 47+(65+32)+47 = 191, and both go to table 1. Other bytes, including non-ASCII ones,
            // are added unchanged.
            for (int i = 0; i < ContainerBytes.Length; i++)
            {
                if ((ContainerBytes[i] >= 'A') && (ContainerBytes[i] <= 'Z'))
                    // 大写字母需要转成小写
                    HashVal += (UInt32)ContainerBytes[i] + 0x20;
                else
                    HashVal += (UInt32)ContainerBytes[i];
            }

            // Changing mTableCount changes which table each container maps to.
            UInt32 TableIdx = (uint)(HashVal % mTableCount);

            return mFileSysDBTables[TableIdx];
        }

        static FileSysDBTable[] mFileSysDBTables = null;
        static int mTableCount = 10;
    }
}
