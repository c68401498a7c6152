using System;

namespace PelleNex
{
    /*
     * One record of the file-system tables: a cloud file or folder with its cloud attributes
     * and its local state (cache state, dirty, uploading, deleting, offline). Times are Windows
     * FILETIME values, CacheTime is DateTime ticks (UTC).
     */
    public enum CloudInfoOps { Normal, Update, Delete }

    public class CloudFileInfo
    {
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        public CloudFileInfo() { }

        // a record from a cloud listing entry; CreationTime is the version's time (the cloud's
        // last modified time), so that an unchanged item compares equal with the record's
        // LastModifyTime in CloudFileSystem.UpdateLocalFileSysDB
        public CloudFileInfo(user.FileNode Node)
        {
            RecordName = CloudPath.GetRelName(Node.Key);
            ETag = Node.ETag;
            Operation = CloudInfoOps.Normal;
            dwFileAttributes = Node.IsFolder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            Size = Node.IsFolder || Node.Size < 0 ? 0 : (ulong)Node.Size;
            CloudSize = Size;
            LastModifyTime = ToFileTime(Node.LastModifiedTime);
            CreationTime = LastModifyTime;
            ChangeTime = (long)LastModifyTime;
            LastAccessTime = (long)LastModifyTime;
            CloudCreationTime = ToFileTime(Node.CreationTime);
            if (CloudCreationTime == 0)
                CloudCreationTime = LastModifyTime;
            Perms = Node.Perm;
        }

        public string RecordName { get; set; }
        public string ETag { get; set; }
        public CloudInfoOps Operation { get; set; }
        public bool IsFolder { get { return (dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0; } }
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
        public string DisplayCreateTime { get { return DisplayTime((long)CreationTime); } }
        public string DisplayModifyTime { get { return DisplayTime((long)LastModifyTime); } }
        public string DisplayChangeTime { get { return DisplayTime(ChangeTime); } }
        public string DisplayAccessTime { get { return DisplayTime(LastAccessTime); } }

        // the cloud's creation time of an entry from a listing: what a new record keeps as its CreationTime
        internal ulong CloudCreationTime { get; private set; }

        private static ulong ToFileTime(DateTime Time)
        {
            if (Time.Year < 1602)
                return 0;
            return (ulong)Time.ToFileTimeUtc();
        }

        private static string DisplayTime(long FileTime)
        {
            if (FileTime <= 0 || FileTime > DateTime.MaxValue.ToFileTimeUtc())
                return "" + FileTime;
            return DateTime.FromFileTime(FileTime).ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
