/*
 * Shared enums, callback delegates and listener interfaces used across the library. They cover web
 * result codes, directory-listing options, change, lock and sync status values, and link kinds.
 * The interfaces and delegates are the contracts through which lists of file changes, finished or
 * failed subtasks and chunks of cloud file data reach subscribers.
 */
using System.Collections.Generic;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using user;

namespace PelleNex
{
    public enum WebResultCode
    {
        Success,
        Fail,
        AccessDenied
    };

    public enum ListDirOptions
    {
        always_sync_from_cloud,
        ondemand_sync,
        local_only,
        always_from_cloud
    };

    /// <summary>
    /// unknown is 0, so a field of this type that was never assigned reads as unknown; the same
    /// holds for the other enums here whose zero member is unknown or unknow.
    /// </summary>
    public enum ChangeEntryType { unknown = 0, folder = 1, file = 2 };
    public enum CloudChangeAction
    {
        unknown = 0, deletefile = 1, deletefolder = 2, createdir = 3, movefile = 4, movefolderfiles = 5, copyfolderfiles = 6
    }

    public enum AttachedFolderStatus { unknown = 0, init_sync_scan = 1, init_sync_scan_failed = 2, daily_scan = 3, on_demand_sync = 4 };

    public enum CloudFileLockStatus { unknown = 0, locked = 1, failed_to_lock = 2, lock_lost = 3 };

    public enum CloudFileSyncStatus { unknow = 0, syncing = 1, failed = 2, completed = 3 };

    /// <summary>
    /// Values 1 to 5 match the Windows FILE_ACTION_* change codes, so a raw action number casts
    /// straight to this enum.
    /// </summary>
    public enum FileChangeAction
    {
        FILE_ACTION_ADDED = 1,
        FILE_ACTION_REMOVED = 2,
        FILE_ACTION_MODIFIED = 3,
        FILE_ACTION_RENAMED_OLD_NAME = 4,
        FILE_ACTION_RENAMED_NEW_NAME = 5
    };

    public enum LinkedFolderType
    {
        ATTACHED_FOLDER,
        LINKED_FOLDR,
        ATTACHED_REMOTE_SHARE,
        PROXIED_FOLDER,
    }


    public delegate void FileChangeLogEntryHandler(GladFileChangeEntry gfc, List<FileChangeEntry> changes);

    public delegate void ScheduledSubTaskHandler(SubTask st);

    public interface ITaskHandlerNotificationSubscriber
    {
        void OnSubTaskCompleted(string TaskId, SubTask st);
        void OnSubTaskFailed(string TaskId, SubTask st);
    }

    public interface FileSystemChangeSubscriberInterface
    {
        void OnChanges(List<FileChangeEntry> changes);
    }

    public interface CloudFileReaderInterface
    {
        void OnData(long offset, byte[] data, int size);
    }
}
