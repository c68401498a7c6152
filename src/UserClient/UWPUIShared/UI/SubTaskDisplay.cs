/*
 * Two view-model classes serve the client UI. WOSTaskScoreBoardTask holds one task's raw name,
 * target, status and progress numbers, and its read-only properties turn these into display values
 * on each read through SubTask, CloudPath and ClientOSEnv. DashStatusInfo is a plain holder of
 * preformatted strings for bandwidth and sync-status figures, and each of its properties is backed
 * by its own field.
 */
using Utilities;
using System;

using PelleNex;


namespace PelleNex
{
    public class WOSTaskScoreBoardTask
    {
        static WOSTaskScoreBoardTask()
        {

        }

        public string TaskName { get; set; }
        public string TaskTarget { get; set; }
        public string TaskStatus { get; set; }
        public Int64 TotalProgress { get; set; }
        public Int64 Progress { get; set; }

        /// <summary>
        /// Recomputed from TaskName on every read, and nothing is cached, so the icon and display
        /// name follow the current TaskName.
        /// </summary>
        public string TaskNameIcon          { get { return SubTask.GetTaskIcon(TaskName); } }
        public string DisplayTaskName       { get { return SubTask.GetTaskDisplayName(TaskName); } }
        /// <summary>
        /// Shows the target through CloudPath.GetRelName rather than the raw TaskTarget value.
        /// </summary>
        public string DisplayTaskTarget     { get { return CloudPath.GetRelName(TaskTarget); } }

        /// <summary>
        /// The icon color is a fixed hex string, while the progress color comes from ClientOSEnv
        /// with the argument 128.
        /// </summary>
        public string IconColor             { get { return "#404040"; } }
        public string ProgressColor         { get { return ClientOSEnv.GetColor(128); } }

        public int TaskNameCtrlWidth { get; set; }

    }

    public class DashStatusInfo
    {
        /// <summary>
        /// Every figure is stored as a string, so callers format bandwidth and count values before
        /// assigning them.
        /// </summary>
        private string mBandwidthTotalKB;
        private string mBandwidthUploadKB;
        private string mBandwidthDownloadKB;
        private string mSyncStatusTaskStateName;
        private string mSyncStatusTotalSub;
        private string mSyncStatusProgress;
        private string mSyncStatusECount;
        private string mSyncStatusFailed;

        public string    BandwidthTotalKB            { get { return mBandwidthTotalKB;} set { mBandwidthTotalKB =value;} }
        public string    BandwidthUploadKB           { get { return mBandwidthUploadKB;} set{ mBandwidthUploadKB =value;} }
        public string    BandwidthDownloadKB         { get { return mBandwidthDownloadKB;} set{ mBandwidthDownloadKB =value;} }

        public string    SyncStatusTaskStateName     { get { return mSyncStatusTaskStateName;} set{ mSyncStatusTaskStateName = value;} }
        public string    SyncStatusTotalSub          { get { return mSyncStatusTotalSub;} set{ mSyncStatusTotalSub =value;} }
        public string    SyncStatusProgress          { get { return mSyncStatusProgress;} set{ mSyncStatusProgress =value;} }
        public string    SyncStatusECount            { get { return mSyncStatusECount;} set{ mSyncStatusECount = value;} }
        public string    SyncStatusFailed            { get { return mSyncStatusFailed;} set{ mSyncStatusFailed = value;} }
    }
}
