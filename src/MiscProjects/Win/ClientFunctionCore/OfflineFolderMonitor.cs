using System;

namespace PelleNex
{
    public class SyncItem
    {
        public string ItemPath { get; set; }
        public bool IsFolder { get; set; }
        public bool IncludeSubtree { get; set; }
    }

    public class OfflineFolderMonitor
    {
        public void Start() { throw new NotImplementedException(); }
        public void AddSyncItem(SyncItem Item) { throw new NotImplementedException(); }
    }
}
