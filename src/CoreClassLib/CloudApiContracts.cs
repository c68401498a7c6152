using System;
using System.Collections.Generic;
using PelleNex;

// The cloud API's data contracts, as the cloud sends them (JSON, property names as written).
namespace user
{
    public enum FAILED_REASON
    {
        UNKNOWN = 0,
        Authentication_Token_Expired,
        DIR_NOT_FOUND,
        FILE_NOT_FOUND,
        DROP_FOLDER_NOT_FOUND,
        LOCK_BELONGS_TO_OTHER,
        CLOUD_UNREACHABLE,
    }

    public class Result
    {
        public bool Success { get; set; }
        public string Reason { get; set; }
        public string Context { get; set; }
    }

    public class NamedValue
    {
        public NamedValue()
        {
        }

        public NamedValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class FileNode
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string Context { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public DateTime CreationTime { get; set; }
        public string ETag { get; set; }
        public uint Perm { get; set; }
    }

    public class DirResult : Result
    {
        public string Marker { get; set; }
        public List<FileNode> Contents { get; set; }
    }

    public class GladFileChangeEntry
    {
        public long ChangeId { get; set; }
        public string Action { get; set; }
        public string ResolvedFileName { get; set; }
        public string Trace { get; set; }
        public string UserEmail { get; set; }
        public string ResolvedUserId { get; set; }
    }

    public class SysPollResult : Result
    {
        public long PollingInterval { get; set; }
        public List<GladFileChangeEntry> FileChanges { get; set; }
        public long Quota { get; set; }
        public long Used { get; set; }
    }

    public class NodeRequestResult : Result
    {
        public string Cmd { get; set; }
        public string CmdId { get; set; }
        public string Para { get; set; }
    }

    public class AttachedFoldersResult : Result
    {
        public List<LinkedFolder> AttachedFolders { get; set; }
    }

    public class MetaResult : Result
    {
        public List<NamedValue> MetaList { get; set; }
    }

    public class StorageDescriptor
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public string Endpoint { get; set; }
        public string HostId { get; set; }
        public string LocalMode { get; set; }
        public string Loc { get; set; }
    }

    public class CloudPath
    {
        public static string GetContainer(string FullPath)
        {
            return PelleNex.CloudPath.GetContainer(FullPath);
        }
    }
}
