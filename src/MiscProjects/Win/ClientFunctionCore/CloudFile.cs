/*
 * Streams a cloud file into a caller-supplied CloudFileReaderInterface on a background thread.
 * OpenForRead gets the stream and total size from NamespaceAPI, retrying on failure, then starts
 * WorkerFunc. WorkerFunc reads sequential chunks and hands each one to the reader's OnData with
 * its offset until the total size is reached. Callers poll SyncStatus and SyncResult to learn
 * whether the copy is running, completed or failed; OpenCloudFile combines construction and
 * opening.
 */
using System;
using System.Linq;

namespace PelleNex
{
    public class CloudFile
    {
        private readonly string mCloudPath;
        private readonly CloudFileReaderInterface mReader;

        /// <summary>
        /// Bytes already delivered to the reader, and also the offset passed with the next chunk.
        /// </summary>
        private long mSyncedOffset;
        private long mTotalSize;
        
        private System.IO.Stream mStream;
        private System.Threading.Thread mThread;
        public CloudFile(string CloudFilePath, CloudFileReaderInterface Reader)
        {
            mCloudPath = CloudFilePath;
            mReader = Reader;
            mSyncedOffset = 0;
            mTotalSize = 0;
            SyncStatus = CloudFileSyncStatus.unknow;
            SyncResult = WOSRESULT.WR_SUCCESS;
        }

        public long TotalSize { get { return mTotalSize; } }

        public CloudFileSyncStatus SyncStatus
        { get; private set; }
        public WOSRESULT SyncResult
        { get; private set; }

        /// <summary>
        /// This is the same stream the worker thread reads and disposes; it is null before a
        /// successful open and after Close.
        /// </summary>
        public System.IO.Stream CloudStream
        {
            get { return mStream; }
        }


        // synchronized call to open cloud file
        // method will return after cloud file opened or in failed state
        public WOSRESULT OpenForRead()
        {
            try
            {
                Action Cleanup = null;
                WOSRESULT rs = WOSRESULT.WR_SUCCESS;
                // Makes up to three attempts one second apart, and the result of the last attempt
                // decides.
                for (int i = 0; i < 3; i++)
                {
                    rs = NamespaceAPI.GetFileCloudStream(mCloudPath, out mTotalSize, out mStream, out Cleanup);
                    if (rs.Success) break;
                    CommonUtilsShared.Sleep(1000);
                }

                if (!rs.Success)
                {
                    GTrace.TraceE("[CloudFile][Open][cloudfailed]" + mCloudPath + "," + rs.mErrorCode + "," + rs.Reason);
                    // A failed open leaves SyncStatus at unknow, and the caller gets the last
                    // error.
                    Close();
                    return rs;
                }
                SyncStatus = CloudFileSyncStatus.syncing;
                GTrace.TraceV("[CloudFile][Open][succ]" + mCloudPath + "," + this.mTotalSize);

                this.mThread = new System.Threading.Thread(WorkerFunc);
                // The Cleanup from the successful attempt goes to the worker, which runs it when
                // the copy ends, whether it completed or failed.
                this.mThread.Start(Cleanup);
                return rs;
            }
            catch (Exception ex)
            {
                return new WOSRESULT(ex);
            }
        }

        public void Close()
        {
            try
            {
                if (mStream != null)
                {
                    mStream.Close();
                    mStream.Dispose();
                    mStream = null;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CloudFile][close][cloudex]" + ex.ToString());
            }
        }
        // worker thread reads from cloud and write into local cache file
        private void WorkerFunc(object parameter)
        {
            SyncStatus = CloudFileSyncStatus.syncing;
            Action Cleanup = parameter as Action;
            try
            {
                // Reads in 131072-byte chunks, so a 300000-byte file takes reads of 131072, 131072
                // and 37856 bytes if the stream fills each buffer. A total size of 0 skips the
                // loop and ends as completed.
                byte[] buf = new byte[1024*128];
                using (mStream)
                {
                    while (this.mSyncedOffset < this.mTotalSize)
                    {
                        int read = mStream.Read(buf, 0, 1024*128);
                        // A zero-byte read before mTotalSize is reached counts as a lost
                        // connection and ends as failed, with that IOException in SyncResult.
                        if (read == 0)
                        {
                            GTrace.TraceE(string.Format("[CloudFile][WFunc][ReadFromCloud][abort]{0}, chunk: 0, synced: {1} of {2}", mCloudPath, this.mSyncedOffset,
                                 this.mTotalSize));
                            throw new System.IO.IOException("Connection lost.");
                        }
                        this.mReader.OnData(this.mSyncedOffset, buf, read);
                        this.mSyncedOffset += read;
                        GTrace.TraceI(string.Format("[CloudFile][WFunc][ReadFromCloud]{0}, chunk: {1}, synced: {2} of {3}", mCloudPath, read, this.mSyncedOffset,
                             this.mTotalSize));
                    }
                }
                GTrace.TraceI("[CloudFile][WFunc][ReadFromCloud]" + mCloudPath + ", done");
                SyncStatus = CloudFileSyncStatus.completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE(string.Format("[CloudFile][WFunc][ReadFromCloud]{0}, {1}", mCloudPath, ex));
                SyncResult = new WOSRESULT(ex);
                SyncStatus = CloudFileSyncStatus.failed;
            }
            finally
            {
                if (Cleanup != null)
                    Cleanup();
            }
        }

        /// <summary>
        /// cf is set to null on failure, so callers only receive an instance whose worker thread
        /// has started.
        /// </summary>
        public static WOSRESULT OpenCloudFile(string CloudFilePath, out CloudFile cf, CloudFileReaderInterface Reader)
        {
            cf = new CloudFile(CloudFilePath, Reader);
            WOSRESULT ret = cf.OpenForRead();
            if (!ret.Success) cf = null;
            return ret;
        }
    }
}
