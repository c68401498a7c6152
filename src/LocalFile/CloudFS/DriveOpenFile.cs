using System;

namespace PelleNex
{
    /*
     * A file under the drive's mount point that a local process holds open (LocalOSFileSys.GetAllOpenFiles):
     * FilePath is its cloud path, FileId its inode, FileSerialNumber its access time in unix seconds,
     * which is the time marker of the drive handle it was opened through (CloudFileHandle.MarkFileTimeUnix).
     */
    public class DriveOpenFile
    {
        public long FileSerialNumber { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string FilePath { get; set; }
        public long FileId { get; set; }
    }
}
