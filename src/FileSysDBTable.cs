using System;
using System.Collections.Generic;

namespace PelleNex
{
    public class FileSysDBTable
    {
        public FileSysDBTable(int Index) { throw new NotImplementedException(); }
        public void InitializeSchema() { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
        public CloudFileInfo GetCloudFileInfo(string FullPath) { throw new NotImplementedException(); }
        public List<string> GetOfflineFolders() { throw new NotImplementedException(); }
        public bool IsPartitioned() { throw new NotImplementedException(); }
        public List<CloudFileInfo> ListDir(string Container) { throw new NotImplementedException(); }
        public void ApplyDirChanges(string Container, List<CloudFileInfo> OpList) { throw new NotImplementedException(); }
        public bool InsertFileItem(string FileName, ulong CreateTime, ulong LastUpdateTime, ulong Version, uint FileAttr, ulong FileSize, string ETag, byte[] VendorData) { throw new NotImplementedException(); }
        public bool DeleteItem(string FileName) { throw new NotImplementedException(); }
        public bool UpdateItemChangeVer(string FileName, ulong Version) { throw new NotImplementedException(); }
        public bool UpdateFileItem(string FileName, string ETag, ulong CreateTime, ulong LastUpdateTime, uint FileAttr, ulong FileSize, ulong Version, string DTag, uint Perms, bool FromCloud) { throw new NotImplementedException(); }
        public bool UpdateItemDeleting(string FileName, uint Deleting) { throw new NotImplementedException(); }
        public bool UpdateItemUploading(string FileName, uint Uploading) { throw new NotImplementedException(); }
        public bool UpdateItemVendorData(string FileName, byte[] Data) { throw new NotImplementedException(); }
        public bool UpdateItemOfflineflag(string FileName, uint Flag) { throw new NotImplementedException(); }
        public bool SetFileBasicInfo(string FileName, ulong CreateTime, ulong LastUpdateTime, uint FileAttr) { throw new NotImplementedException(); }
        public bool SyncOnClose(string FileName, long Offset, uint Dirty, uint State, long LastOffset, long Size, long CacheTime) { throw new NotImplementedException(); }
        public bool UpdateItemCacheTime(string FileName, long Ticks) { throw new NotImplementedException(); }
    }
}
