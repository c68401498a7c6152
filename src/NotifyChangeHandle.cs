using System;
using System.Threading;
using System.Threading.Tasks;
using SMBLibrary;

namespace PelleNex
{
    /*
     * One pending SMB change-notify request on a folder of the drive: completed once, with the changes
     * (OnResult), empty when its folder handle is closed (NotifyReady), or cancelled by the client
     * (CancelRequest, through its DirectoryChangeSubscriber; the SMB2 server then answers STATUS_CANCELLED itself).
     */
    public class NotifyChangeHandle
    {
        // the SMB2 server sends its interim (pending) answer after NotifyChange has returned:
        // an answer that is ready at once waits this long so that it does not overtake it
        private const int InterimGraceMs = 200;
        private static long mLastId = 0;

        private DirectoryChangeSubscriber mOwner;
        private string mRootPath;
        private NotifyChangeFilter mFilter;
        private bool mWatchTree;
        private int mOutputBufferSize;
        private OnNotifyChangeCompleted mOnCompleted;
        private object mContext;
        private long mId;
        private DateTime mCreated;
        private bool mCompleted = false;
        private bool mCancelling = false;

        public NotifyChangeHandle(DirectoryChangeSubscriber Owner, string RootPath, NotifyChangeFilter Filter, bool WatchTree,
            int OutputBufferSize, OnNotifyChangeCompleted OnCompleted, object Context)
        {
            mOwner = Owner;
            mRootPath = RootPath;
            mFilter = Filter;
            mWatchTree = WatchTree;
            mOutputBufferSize = OutputBufferSize;
            mOnCompleted = OnCompleted;
            mContext = Context;
            mId = Interlocked.Increment(ref mLastId);
            mCreated = DateTime.UtcNow;
        }

        public string DisplayString
        {
            get
            {
                return "[notify][" + mId + "]" + mRootPath + ", filter:" + mFilter + ", tree:" + mWatchTree + ", buffersize:" + mOutputBufferSize;
            }
        }

        // the changes, as FileNotifyInformation bytes
        public void OnResult(byte[] Buffer)
        {
            if (Buffer.Length > mOutputBufferSize)
            {
                // [MS-SMB2] changes that do not fit: the client is told to list the folder again
                GTrace.TraceW("[DirectoryChange][result]" + DisplayString + ", " + Buffer.Length + " bytes, enum dir");
                Complete(NTStatus.STATUS_NOTIFY_ENUM_DIR, new byte[0]);
                return;
            }
            GTrace.TraceI("[DirectoryChange][result]" + DisplayString + ", " + Buffer.Length + " bytes");
            Complete(NTStatus.STATUS_SUCCESS, Buffer);
        }

        // the request ends without changes: its folder handle is closed, or the client cancelled it
        public void NotifyReady()
        {
            if (mCancelling)
            {
                lock (this)
                {
                    mCompleted = true;
                }
                return;
            }
            Complete(NTStatus.STATUS_NOTIFY_CLEANUP, new byte[0]);
        }

        public void CancelRequest()
        {
            mCancelling = true;
            mOwner.CancelChangeRequest(this);
        }

        private void Complete(NTStatus Status, byte[] Buffer)
        {
            lock (this)
            {
                if (mCompleted)
                    return;
                mCompleted = true;
            }

            int wait = InterimGraceMs - (int)(DateTime.UtcNow - mCreated).TotalMilliseconds;
            if (wait <= 0)
            {
                Callback(Status, Buffer);
                return;
            }
            Task.Delay(wait).ContinueWith(t => Callback(Status, Buffer));
        }

        private void Callback(NTStatus Status, byte[] Buffer)
        {
            try
            {
                mOnCompleted(Status, Buffer, mContext);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[DirectoryChange][complete]" + DisplayString + "," + Status + ", ex:" + ex.ToString());
            }
        }
    }
}
