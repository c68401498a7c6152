using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using user;

namespace PelleNex
{
    /*
     * The cloud's namespace calls: listings, file content (streamed GET with its length, PUT), folders,
     * moves, deletes and copies, attached folders (storages) of this device, and the change feed poll.
     * Each goes through NamespaceAPIBase's plumbing with ClientOSEnv's access point and session token.
     */
    public static class NamespaceAPI
    {
        public static DirResult XADir(string Container, bool Flag, string Marker, int Range, bool Flag2)
        {
            DirResult r = NamespaceAPIBase.Call<DirResult>("XADir", new { Container = Container, Marker = Marker });
            if (r.Success)
            {
                if (r.Contents == null)
                    r.Contents = new List<FileNode>();
                if (string.IsNullOrEmpty(Container) || Container == "/")
                    TraceCounter.WOS_IS_SYNCED = true;
            }
            return r;
        }

        public static WOSRESULT GetFileCloudStream(string CloudPath, out long TotalSize, out Stream CloudStream, out Action Cleanup)
        {
            TotalSize = 0;
            CloudStream = null;
            Cleanup = null;
            HttpResponseMessage resp = NamespaceAPIBase.Send(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, HttpMethod.Get, FileUrl(CloudPath), null);
            if (resp == null)
                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, FAILED_REASON.CLOUD_UNREACHABLE.ToString());
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                using (resp)
                {
                    Result r = NamespaceAPIBase.ReadResult<Result>(resp);
                    GTrace.TraceE("[CloudAPI][stream]" + CloudPath + "," + (int)resp.StatusCode + "," + r.Reason);
                    return new WOSRESULT(resp.StatusCode == HttpStatusCode.NotFound ? WOSRESULT.WR_CODE_NOT_FOUND : WOSRESULT.WR_CODE_UNEXPECTED, r.Reason);
                }
            }
            TotalSize = resp.Content.Headers.ContentLength ?? 0;
            CloudStream = resp.Content.ReadAsStream();
            Cleanup = () => resp.Dispose();
            return WOSRESULT.WR_SUCCESS;
        }

        public static Result AddStorage(string CloudFolder, StorageDescriptor Descr)
        {
            return NamespaceAPIBase.Call<Result>("AddStorage", new { CloudFolder = CloudFolder, Descr = Descr, InstanceId = ClientOSEnv.InstanceId });
        }

        public static Result StopSync(string CloudFolder)
        {
            return NamespaceAPIBase.Call<Result>("StopSync", new { CloudFolder = CloudFolder, InstanceId = ClientOSEnv.InstanceId });
        }

        public static Result RemoveStorage(string CloudFolder)
        {
            return NamespaceAPIBase.Call<Result>("RemoveStorage", new { CloudFolder = CloudFolder, InstanceId = ClientOSEnv.InstanceId });
        }

        public static AttachedFoldersResult GetAttachedFolders()
        {
            AttachedFoldersResult r = NamespaceAPIBase.Call<AttachedFoldersResult>("GetAttachedFolders", new { InstanceId = ClientOSEnv.InstanceId });
            if (r.Success && r.AttachedFolders == null)
                r.AttachedFolders = new List<LinkedFolder>();
            return r;
        }

        // the changes after LastChangeIndex, the polling interval (ms), quota (GB) and used (bytes)
        public static SysPollResult XAPollSysStatus(long LastChangeIndex, string TaskInProgressAccts)
        {
            SysPollResult r = NamespaceAPIBase.Call<SysPollResult>("XAPollSysStatus",
                new { LastChangeIndex = LastChangeIndex, TaskInProgressAccts = TaskInProgressAccts, InstanceId = ClientOSEnv.InstanceId });
            if (r.PollingInterval <= 0)
                r.PollingInterval = 15000;
            return r;
        }

        // used by the task handlers and backup sets
        public static Result UploadFile(string CloudPath, string LocalPath)
        {
            FileStream fs;
            try
            {
                fs = new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CloudAPI][upload]" + CloudPath + "," + LocalPath + "," + ex.Message);
                return new Result { Success = false, Reason = FAILED_REASON.FILE_NOT_FOUND.ToString(), Context = ex.Message };
            }
            using (fs)
            {
                StreamContent content = new StreamContent(fs);
                content.Headers.ContentLength = fs.Length;
                using (HttpResponseMessage resp = NamespaceAPIBase.Send(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, HttpMethod.Put, FileUrl(CloudPath), content))
                {
                    Result r = resp == null ? NamespaceAPIBase.Unreachable<Result>() : NamespaceAPIBase.ReadResult<Result>(resp);
                    GTrace.TraceI("[CloudAPI][upload]" + CloudPath + "," + fs.Length + "," + r.Success + "," + r.Reason);
                    return r;
                }
            }
        }

        // into a temp file beside LocalPath, then moved into place
        public static Result DownloadFile(string CloudPath, string LocalPath)
        {
            long total;
            Stream stream;
            Action cleanup;
            WOSRESULT wr = GetFileCloudStream(CloudPath, out total, out stream, out cleanup);
            if (!wr.Success)
                return new Result { Success = false, Reason = wr.Reason };
            string tmp = LocalPath + ".download.tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LocalPath)));
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fs);
                }
                if (new FileInfo(tmp).Length != total)
                    return new Result { Success = false, Reason = "incomplete download" };
                File.Move(tmp, LocalPath, true);
                GTrace.TraceI("[CloudAPI][download]" + CloudPath + "," + LocalPath + "," + total);
                return new Result { Success = true, Reason = "" };
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CloudAPI][download]" + CloudPath + "," + LocalPath + "," + ex.Message);
                return new Result { Success = false, Reason = ex.Message };
            }
            finally
            {
                stream.Dispose();
                cleanup();
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
        }

        public static Result CreateFolder(string CloudPath)
        {
            return NamespaceAPIBase.Call<Result>("CreateFolder", new { Path = CloudPath });
        }

        public static Result DeleteFile(string CloudPath)
        {
            return NamespaceAPIBase.Call<Result>("DeleteFile", new { Path = CloudPath });
        }

        public static Result DeleteFolder(string CloudPath)
        {
            return NamespaceAPIBase.Call<Result>("DeleteFolder", new { Path = CloudPath });
        }

        // a file or a folder
        public static Result MoveFile(string FromPath, string ToPath)
        {
            return NamespaceAPIBase.Call<Result>("MoveFile", new { From = FromPath, To = ToPath, Overwrite = false });
        }

        public static Result CopyFolder(string FromPath, string ToPath)
        {
            return NamespaceAPIBase.Call<Result>("CopyFolder", new { From = FromPath, To = ToPath });
        }

        private static string FileUrl(string CloudPath)
        {
            return "api/file?path=" + System.Uri.EscapeDataString(CloudPath ?? "");
        }
    }
}
