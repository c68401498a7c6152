using System;
using System.IO;

namespace PelleNex
{
    public interface FolderChangeSubscriberInterface
    {
        string MonitorRootFolder { get; }
        void OnChange(WatcherChangeTypes ChangeType, string ChangeTarget, string OldTarget);
    }

    public static class FolderChangeMonitorMgr
    {
        public static void SubscribeToFolderChange(string Folder, FolderChangeSubscriberInterface Subscriber) { throw new NotImplementedException(); }
        public static void UnsubscribeFolderChange(FolderChangeSubscriberInterface Subscriber) { throw new NotImplementedException(); }
    }
}
