/*
 * Filters file-system change events down to one directory and hands them to waiting
 * change-notification requests as packed notify records. OnChanges receives batches from the
 * change manager. OnChange keeps paths under the lowercased root as relative names in mChanges,
 * and only direct children unless tree watching is on. ProcessPendingChangeRequests packs that
 * queue into one buffer once a request is waiting. Requests added through ChangRequest are
 * one-shot: each is answered once and dropped, and changes queue up until one arrives.
 * OpenDirectoryChangeSubscriber and CloseDirectoryChangeSubscriber pair construction with
 * subscription, and cancellation with unsubscription.
 */
using SMBLibrary;
using System;
using System.Collections.Generic;
using Utilities;

namespace PelleNex
{
    public class DirectoryChangeSubscriber : FileSystemChangeSubscriberInterface
    {
        private SMBLibrary.NotifyChangeFilter mFilter = NotifyChangeFilter.LastWrite; // 16
        private string mRootPath = null;
        private bool mWatchTree = false;
        /// <summary>
        /// Changes accepted but not yet delivered. This list is also the lock taken first whenever
        /// both lists are locked.
        /// </summary>
        private List<SMBLibrary.FileNotifyInformation> mChanges = new List<FileNotifyInformation>();
        /// <summary>
        /// One-shot requests waiting for the next batch; they are answered and cleared together in
        /// ProcessPendingChangeRequests.
        /// </summary>
        private List<NotifyChangeHandle> mNotifyChangeRequests = new List<NotifyChangeHandle>();

        public DirectoryChangeSubscriber(string rpath, int BufferSize, SMBLibrary.NotifyChangeFilter filter, bool WatchTree)
        {
            mRootPath = rpath;
            // The trailing slash makes the prefix test in OnChange match whole path segments, so
            // root "layout/inbox" does not accept "layout/inboxold/x".
            if (!mRootPath.EndsWith("/"))
                mRootPath += "/";

            // Stored lowercased because OnChange lowercases the incoming path before the prefix
            // test, which makes the match case-insensitive.
            mRootPath = mRootPath.ToLower();
            mFilter = filter;
            mWatchTree = WatchTree;
        }

        // From FileSystemChangeSubscriberInterface
        public void OnChange(FileChangeAction action, string FullPath)
        {
            if (!FullPath.ToLower().StartsWith(mRootPath))
            {
                GTrace.TraceI("[DirChangeMgr][OnChange]" + mRootPath + "," + action + "," + FullPath + ",Not");
                return;
            }

            // RelPath keeps the incoming case. For root "layout/inbox/", the path
            // "Layout/Inbox/a.txt" gives "a.txt" and "Layout/Inbox/sub/b.txt" gives "sub/b.txt".
            string RelPath = FullPath.Substring(mRootPath.Length);
            if (!mWatchTree)
            {
                // A slash left in RelPath means the change lies in a subfolder, which is reported
                // only when tree watching was requested.
                if (RelPath.Contains("/"))
                {
                    //此监听器指定了Layout/Inbox,下属子项变化，令监听器省略
                    GTrace.TraceI("[DirChangeMgr][OnChange]" + mRootPath + "," + action 
                        + "," + FullPath + "," + RelPath + ",Not sub tree");
                    return;
                }
            }
            GTrace.TraceI("[DirChangeMgr][OnChange]" + mRootPath + "," + action + "," + FullPath + "," + RelPath);
            FileNotifyInformation fni = new FileNotifyInformation();
            // The cast maps FileChangeAction to the SMB FileAction by numeric value.
            fni.Action = (FileAction)action;
            fni.FileName = RelPath;
            mChanges.Add(fni);
        }

        // From FileSystemChangeSubscriberInterface
        public void OnChanges(List<FileChangeEntry> changes)
        {
            // Holding mChanges across the whole batch keeps ChangRequest from draining the queue
            // halfway through.
            lock (mChanges)
            {
                foreach (FileChangeEntry fi in changes)
                    OnChange(fi.Action, fi.FullPath);

                ProcessPendingChangeRequests();
            }
        }

        private void ProcessPendingChangeRequests()
        {
            lock (mNotifyChangeRequests)
            {
                // With no waiting request the changes stay queued, and the next ChangRequest
                // delivers them.
                if (mNotifyChangeRequests.Count == 0)
                {
                    return;
                }
                if (mChanges.Count == 0)
                {
                    return;
                }
                // Every queued change goes into one buffer. The same buffer goes to every waiting
                // handle before both the queue and the handle list are emptied.
                byte[] outputBuffer = FileNotifyInformation.GetBytes(mChanges);
                mChanges.Clear();
                //We notify all the old change requests because we don't expect more than one notification request at any given time 
                foreach (NotifyChangeHandle handle in mNotifyChangeRequests)
                {
                    handle.OnResult(outputBuffer);
                }

                mNotifyChangeRequests.Clear();
            }
        }

        private byte[] GetFileNotifyInfoData(FileChangeAction action, string RelName)
        {
            // Builds a single notify record: a 12-byte header of next-entry offset (0, as the last
            // record), action and name length in bytes, then the name in UTF-16. For "a.txt" the
            // name takes 10 bytes, so the buffer is 22 bytes.
            uint Length = 4 + 4 + 4;

            uint uiLen = (uint)RelName.Length * 2;
            uint uiAction = (uint)action;
            Length += uiLen;

            byte[] outputBuffer = new byte[Length];

            LittleEndianWriter.WriteUInt32(outputBuffer, 0, 0);
            LittleEndianWriter.WriteUInt32(outputBuffer, 4, uiAction);
            LittleEndianWriter.WriteUInt32(outputBuffer, 8, uiLen);
            ByteWriter.WriteUTF16String(outputBuffer, 12, RelName); //we need 12 bytes previously

            return outputBuffer;
        }
        public NotifyChangeHandle ChangRequest(SMBLibrary.NotifyChangeFilter completionFilter, bool watchTree
            , int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object contex)
        {
            // Registers the request, then delivers at once if changes are already queued, so the
            // request does not wait for the next event.
            NotifyChangeHandle hdl = new NotifyChangeHandle(this, mRootPath, completionFilter, watchTree
                , outputBufferSize, onNotifyChangeCompleted, contex);
            lock (mNotifyChangeRequests)
            {
                mNotifyChangeRequests.Add(hdl);
            }
            GTrace.TraceI("[DirectoryChange][add]" + hdl.DisplayString);
            // mNotifyChangeRequests is released before mChanges is taken, keeping the
            // mChanges-then-requests lock order that OnChanges uses.
            lock (mChanges)
            {
                if (mChanges.Count > 0)
                    ProcessPendingChangeRequests();
            }

            return hdl;
        }
        public bool CancelChangeRequest(NotifyChangeHandle nh)
        {
            lock (mNotifyChangeRequests)
            {
                try
                {
                    // Returns true whether or not nh was in the list, since the result of Remove
                    // is not checked; NotifyReady is still called on the handle.
                    mNotifyChangeRequests.Remove(nh);
                    nh.NotifyReady();
                    GTrace.TraceI("[DirectoryChange][remove]" + nh.DisplayString);
                    return true;
                }
                catch (Exception e)
                {
                    GTrace.TraceE("[DirectoryChange][cancel][ex]" + nh.DisplayString
                        + "," + e.ToString());
                }
            }
            return false;
        }

        public bool CancelAllChangeRequest()
        {
            lock (mNotifyChangeRequests)
            {
                // Each pending handle gets NotifyReady instead of a result buffer, and then the
                // list is cleared.
                foreach (NotifyChangeHandle e in mNotifyChangeRequests)
                {
                    GTrace.TraceI("[DirectoryChange][cancel]" + e.DisplayString);
                    e.NotifyReady();
                }
                mNotifyChangeRequests.Clear();
            }
            return true;
        }

        public static DirectoryChangeSubscriber OpenDirectoryChangeSubscriber(string rpath, int BufferSize, SMBLibrary.NotifyChangeFilter filter, bool WatchTree)
        {
            // Subscribing right after construction is what connects the instance to the OnChanges
            // calls from FileChangeManager.
            DirectoryChangeSubscriber ret = new DirectoryChangeSubscriber(rpath, BufferSize, filter, WatchTree);
            FileChangeManager.Subscribe(ret);
            return ret;
        }

        public static void CloseDirectoryChangeSubscriber(DirectoryChangeSubscriber sub)
        {
            // Pending requests are released before unsubscribing.
            sub.CancelAllChangeRequest();
            FileChangeManager.Unsubscribe(sub);
        }
    }
}
