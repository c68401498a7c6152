using System;
using System.Collections.Generic;
using user;

namespace PelleNex
{
    public static class NamespaceAPIBase
    {
        public static List<NamedValue> GetDistributedLocks(string AccessPoint, string Token) { throw new NotImplementedException(); }
        public static Result UnlockDistributedLock(string AccessPoint, string Token, string InstanceId, string CloudPath) { throw new NotImplementedException(); }
        public static Result XMLDistributedLockFileEx(string AccessPoint, string Token, string Uri, string InstanceId, string HostName, bool CheckOut, bool Refresh) { throw new NotImplementedException(); }
        public static Result XMLDistributedLockFileEx(string CloudPath, bool CheckOut, bool Refresh) { throw new NotImplementedException(); }
        public static Result XMLDistributedUnLockFileEx(string AccessPoint, string Token, string Uri, string InstanceId) { throw new NotImplementedException(); }
        public static Result XMLDistributedUnLockFileEx(string CloudPath) { throw new NotImplementedException(); }
        public static Result XMLDistributedIsLockedFileEx(string CloudPath) { throw new NotImplementedException(); }
        public static void XANodeResponse(string CmdId, string Text, bool Success) { throw new NotImplementedException(); }
        public static NodeRequestResult XANodeRequest(bool IsSynced) { throw new NotImplementedException(); }
    }
}
