using System;

namespace PelleNex
{
    public enum CloudInfoOps { Normal, Update, Delete }

    public class CloudFileInfo
    {
        public CloudFileInfo() { }
        public CloudFileInfo(user.FileNode Node) { throw new NotImplementedException(); }
        public string RecordName { get; set; }
        public string ETag { get; set; }
        public CloudInfoOps Operation { get; set; }
        public bool IsFolder { get { throw new NotImplementedException(); } }
        public bool IsUploading { get { return Uploading != 0; } }
        public bool IsDirty { get { return Dirty != 0; } }
        public bool IsNew { get { return NewFile != 0; } }
        public uint dwFileAttributes { get; set; }
        public ulong Size { get; set; }
        public ulong CloudSize { get; set; }
        public ulong SyncedOffset { get; set; }
        public ulong CreationTime { get; set; }
        public ulong LastModifyTime { get; set; }
        public long ChangeTime { get; set; }
        public long LastAccessTime { get; set; }
        public long CacheTime { get; set; }
        public long FileAccessPosition { get; set; }
        public uint State { get; set; }
        public uint Dirty { get; set; }
        public uint Uploading { get; set; }
        public uint Deleting { get; set; }
        public uint NewFile { get; set; }
        public uint Perms { get; set; }
        public bool PendingDelete { get; set; }
        public string DisplayCreateTime { get { throw new NotImplementedException(); } }
        public string DisplayModifyTime { get { throw new NotImplementedException(); } }
        public string DisplayChangeTime { get { throw new NotImplementedException(); } }
        public string DisplayAccessTime { get { throw new NotImplementedException(); } }
    }
}
