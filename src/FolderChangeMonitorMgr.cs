using System;
using System.Collections.Generic;
using System.IO;

namespace PelleNex
{
    // who is told of the changes in a local folder (an attached folder)
    public interface FolderChangeSubscriberInterface
    {
        string MonitorRootFolder { get; }
        void OnChange(WatcherChangeTypes ChangeType, string ChangeTarget, string OldTarget);
    }

    /*
     * Watches local folders: one FileSystemWatcher (with sub-folders) per subscribed folder, passing
     * each created, changed, deleted and renamed item to the folder's subscribers.
     */
    public static class FolderChangeMonitorMgr
    {
        private class FolderMonitor
        {
            public FileSystemWatcher Watcher;
            public List<FolderChangeSubscriberInterface> Subscribers = new List<FolderChangeSubscriberInterface>();
        }

        private static Dictionary<string, FolderMonitor> mMonitors = new Dictionary<string, FolderMonitor>();

        public static void SubscribeToFolderChange(string Folder, FolderChangeSubscriberInterface Subscriber)
        {
            lock (mMonitors)
            {
                FolderMonitor m;
                if (!mMonitors.TryGetValue(Folder, out m))
                {
                    FileSystemWatcher w;
                    try
                    {
                        w = new FileSystemWatcher(Folder);
                        w.IncludeSubdirectories = true;
                        w.InternalBufferSize = 64 * 1024;
                        w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                    }
                    catch (Exception ex)
                    {
                        GTrace.TraceE("[FolderMonitor][subscribe]" + Folder + ", ex:" + ex.ToString());
                        return;
                    }
                    m = new FolderMonitor() { Watcher = w };
                    w.Created += (s, e) => Dispatch(m, WatcherChangeTypes.Created, e.FullPath, null);
                    w.Changed += (s, e) => Dispatch(m, WatcherChangeTypes.Changed, e.FullPath, null);
                    w.Deleted += (s, e) => Dispatch(m, WatcherChangeTypes.Deleted, e.FullPath, null);
                    w.Renamed += (s, e) => Dispatch(m, WatcherChangeTypes.Renamed, e.FullPath, e.OldFullPath);
                    w.Error += (s, e) => GTrace.TraceE("[FolderMonitor][error]" + Folder + "," + e.GetException().Message);
                    w.EnableRaisingEvents = true;
                    mMonitors[Folder] = m;
                    GTrace.TraceI("[FolderMonitor][watch]" + Folder);
                }
                lock (m.Subscribers)
                {
                    if (!m.Subscribers.Contains(Subscriber))
                        m.Subscribers.Add(Subscriber);
                }
            }
        }

        public static void UnsubscribeFolderChange(FolderChangeSubscriberInterface Subscriber)
        {
            lock (mMonitors)
            {
                foreach (string folder in new List<string>(mMonitors.Keys))
                {
                    FolderMonitor m = mMonitors[folder];
                    lock (m.Subscribers)
                    {
                        if (!m.Subscribers.Remove(Subscriber) || m.Subscribers.Count > 0)
                            continue;
                    }
                    m.Watcher.EnableRaisingEvents = false;
                    m.Watcher.Dispose();
                    mMonitors.Remove(folder);
                    GTrace.TraceI("[FolderMonitor][unwatch]" + folder);
                }
            }
        }

        private static void Dispatch(FolderMonitor m, WatcherChangeTypes ChangeType, string FullPath, string OldFullPath)
        {
            // a folder's own time changes with its content: the content's changes are reported themselves
            if (ChangeType == WatcherChangeTypes.Changed && Directory.Exists(FullPath))
                return;

            List<FolderChangeSubscriberInterface> subscribers;
            lock (m.Subscribers)
            {
                subscribers = new List<FolderChangeSubscriberInterface>(m.Subscribers);
            }
            foreach (FolderChangeSubscriberInterface s in subscribers)
            {
                try
                {
                    s.OnChange(ChangeType, FullPath, OldFullPath);
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[FolderMonitor][" + ChangeType + "]" + FullPath + ", ex:" + ex.ToString());
                }
            }
        }
    }
}
