using System;
using System.Collections.Generic;

namespace PelleNex
{
    public enum FileLockMode { FileLockedByMe, FileLockedByOtherUser }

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

    public class FileLocksTable
    {
        public List<FileLock> GetAllRecords() { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
    }
}
