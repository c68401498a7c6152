/*
 * Holds one recorded file change: the action, the affected path, an entry type, an optional
 * previous path, a cloud-side action and a change id that also serves as a tick timestamp. The
 * constructors differ only in which of the optional parts they set.
 */
using System;

namespace PelleNex
{
    public class FileChangeEntry
    {
        public FileChangeAction Action { get; set; }
        public String FullPath { get; set; }
        public ChangeEntryType Type { get; set; }
        public String OldPath { get; set; }
        public CloudChangeAction CloudAction { get; set; }
        public Int64 ChangeId { get; set; }
        public bool ChangeFromCloud { get; set; }

        public DateTime ChangeTime
        {
            get
            {
                // ChangeId is read as DateTime ticks with unspecified kind. ToUniversalTime treats
                // that value as local and ToLocalTime converts it back, giving a Local-kind value.
                DateTime dt = new DateTime(ChangeId);
                return dt.ToUniversalTime().ToLocalTime();
            }

        }
        public FileChangeEntry(FileChangeAction a, String f, ChangeEntryType t, Int64 cid)
        {
            Action = a;
            FullPath = f;
            Type = t;
            ChangeId = cid;

            // These are the defaults for entries that did not come from the cloud; OldPath stays
            // null with this constructor.
            CloudAction = CloudChangeAction.unknown;
            ChangeFromCloud = false;
        }

        public FileChangeEntry(FileChangeAction a, String f, ChangeEntryType t, String o, Int64 cid)
        {
            Action = a;
            FullPath = f;
            Type = t;
            OldPath = o;
            ChangeId = cid;

            CloudAction = CloudChangeAction.unknown;
            ChangeFromCloud = false;
        }

        public FileChangeEntry(FileChangeAction a, String f, ChangeEntryType t, String o, CloudChangeAction ca, Int64 cid)
        {
            Action = a;
            FullPath = f;
            Type = t;
            OldPath = o;
            CloudAction = ca;
            ChangeId = cid;
            ChangeFromCloud = false;
        }
    }
}
