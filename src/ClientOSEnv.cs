using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using user;

namespace PelleNex
{
    public enum EnvOSType
    {
        Windows,
        OSX,
        SynoIntegrated
    }

    /*
     * Where the client runs: the settings the start puts here (access point, session, profile,
     * instance id, env type) and the few OS services the shared code asks of its host.
     */
    public static class ClientOSEnv
    {
        // the base of the handle time markers: 2001-09-09 (unix 1000000000)
        private const long HandleMarkerUnixBase = 1000000000L;

        public static EnvOSType ClientEnvType { get; set; } = OperatingSystem.IsWindows() ? EnvOSType.Windows : EnvOSType.OSX;
        public static bool DotNetOnlyClient { get; set; } = true;
        public static string AccessPoint { get; set; }
        public static string SessionToken { get; set; }
        public static string SessionUserName { get; set; }
        public static string InstanceId { get; set; }
        public static string ProfileUserPathRoot { get; set; }
        public static string ClientVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
        public static ITaskSchedulerInterface DeviceTaskScheduler { get; set; }

        public static DirResult LocalListDir(string LocalPath, string Filter = null)
        {
            DirResult r = new DirResult();
            r.Contents = new List<FileNode>();
            if (string.IsNullOrEmpty(LocalPath))
                LocalPath = Path.GetPathRoot(Environment.CurrentDirectory);
            DirectoryInfo di = new DirectoryInfo(LocalPath);
            if (!di.Exists)
            {
                r.Reason = FAILED_REASON.DIR_NOT_FOUND.ToString();
                return r;
            }
            try
            {
                foreach (FileSystemInfo fsi in di.EnumerateFileSystemInfos(string.IsNullOrEmpty(Filter) ? "*" : Filter))
                {
                    FileNode fn = new FileNode();
                    fn.Key = fsi.Name;
                    fn.DisplayName = fsi.Name;
                    fn.IsFolder = (fsi.Attributes & FileAttributes.Directory) != 0;
                    fn.Size = fn.IsFolder ? 0 : ((FileInfo)fsi).Length;
                    fn.LastModifiedTime = fsi.LastWriteTimeUtc;
                    fn.CreationTime = fsi.CreationTimeUtc;
                    r.Contents.Add(fn);
                }
                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
            }
            return r;
        }

        public static void GetTimeMarkerFromHandleId(long HandleId, ref long FileTime, ref long UnixTime)
        {
            UnixTime = HandleMarkerUnixBase + HandleId;
            FileTime = DateTimeOffset.FromUnixTimeSeconds(UnixTime).UtcDateTime.ToFileTimeUtc();
        }

        // a command that no handler of this client takes
        public static void HandleCloudProxyCmd(string CmdId, string Cmd, string Para)
        {
            GTrace.TraceE("[ClientOSEnv][cmd]unknown command:" + CmdId + "," + Cmd);
            NamespaceAPIBase.XANodeResponse(CmdId, "unknown command:" + Cmd, false);
        }

        // there is no native sync engine beside this client: its callers use their own figures
        public static bool GetRunningTaskInfo(string TaskId, ref int Total, ref int Running, ref int Failed, ref int Pending, ref int WaitVerify)
        {
            return false;
        }

        public static bool GetSTaskInfoEx1(string TaskId, ref int ScanCount, ref int FutureOpQueueLen, ref int SplitQueueLen, ref int SubmitingQueueLen,
            ref int AckQueueLen, ref long CompleteSize, ref long SubTaskLen, ref int ByteProgress)
        {
            return false;
        }

        public static void OnScheduleTaskChanged()
        {
            ScheduledTask.OnScheduleTaskChanged();
        }

        public static string GetColor(int Alpha)
        {
            string code = BrandingMgrBase.ProductColodCode;
            return "#" + (Alpha & 0xff).ToString("X2") + code;
        }
    }

    /*
     * The signed-in session as the UI sees it.
     */
    public static class ClientCtrl
    {
        public static string InstanceId { get { return ClientOSEnv.InstanceId; } }
        public static string AccessPoint { get { return ClientOSEnv.AccessPoint; } }
        public static string SessionUserName { get { return ClientOSEnv.SessionUserName; } }
        public static string SessionUserId { get { return ClientOSEnv.SessionUserName; } }
    }
}
