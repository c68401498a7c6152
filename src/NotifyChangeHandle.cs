using System;
using SMBLibrary;

namespace PelleNex
{
    public class NotifyChangeHandle
    {
        public NotifyChangeHandle(DirectoryChangeSubscriber Owner, string RootPath, NotifyChangeFilter Filter, bool WatchTree,
            int OutputBufferSize, OnNotifyChangeCompleted OnCompleted, object Context) { throw new NotImplementedException(); }
        public string DisplayString { get { throw new NotImplementedException(); } }
        public void OnResult(byte[] Buffer) { throw new NotImplementedException(); }
        public void NotifyReady() { throw new NotImplementedException(); }
        public void CancelRequest() { throw new NotImplementedException(); }
    }
}
