using System;
using System.Collections.Generic;
using System.IO;
using user;

namespace PelleNex
{
    public static class NamespaceAPI
    {
        public static DirResult XADir(string Container, bool Flag, string Marker, int Range, bool Flag2) { throw new NotImplementedException(); }
        public static WOSRESULT GetFileCloudStream(string CloudPath, out long TotalSize, out Stream CloudStream, out Action Cleanup) { throw new NotImplementedException(); }
        public static Result AddStorage(string CloudFolder, TallanorStorageDescriptor Descr) { throw new NotImplementedException(); }
        public static Result StopSync(string CloudFolder) { throw new NotImplementedException(); }
        public static Result RemoveStorage(string CloudFolder) { throw new NotImplementedException(); }
        public static AttachedFoldersResult GetAttachedFolders() { throw new NotImplementedException(); }
        public static SysPollResult XAPollSysStatus(long LastChangeIndex, string TaskInProgressAccts) { throw new NotImplementedException(); }
        // used by the task handlers and backup sets
        public static Result UploadFile(string CloudPath, string LocalPath) { throw new NotImplementedException(); }
        public static Result DownloadFile(string CloudPath, string LocalPath) { throw new NotImplementedException(); }
        public static Result CreateFolder(string CloudPath) { throw new NotImplementedException(); }
        public static Result DeleteFile(string CloudPath) { throw new NotImplementedException(); }
        public static Result DeleteFolder(string CloudPath) { throw new NotImplementedException(); }
        public static Result MoveFile(string FromPath, string ToPath) { throw new NotImplementedException(); }
        public static Result CopyFolder(string FromPath, string ToPath) { throw new NotImplementedException(); }
    }
}
