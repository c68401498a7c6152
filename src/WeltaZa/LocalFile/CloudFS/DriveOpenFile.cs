using System;

namespace PelleNex
{
    public class DriveOpenFile
    {
        public long FileSerialNumber { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string FilePath { get; set; }
        public long FileId { get; set; }
    }
}
