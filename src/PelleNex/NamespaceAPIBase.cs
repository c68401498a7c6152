using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using user;

namespace PelleNex
{
    /*
     * The client's HTTP client of the cloud: one POST per call to {accesspoint}api/{method} with the call's
     * arguments as a JSON object, the reply read as the user result type the caller expects; the session token
     * goes as "Authorization: Bearer". Holds the plumbing that NamespaceAPI uses, the distributed locks and the
     * device's command channel.
     */
    public static class NamespaceAPIBase
    {
        private static readonly HttpClient mHttp = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        public static List<NamedValue> GetDistributedLocks(string AccessPoint, string Token)
        {
            MetaResult r = Call<MetaResult>(AccessPoint, Token, "GetDistributedLocks", new { });
            if (!r.Success)
                return null;
            return r.MetaList ?? new List<NamedValue>();
        }

        public static Result UnlockDistributedLock(string AccessPoint, string Token, string InstanceId, string CloudPath)
        {
            return XMLDistributedUnLockFileEx(AccessPoint, Token, CloudPath, InstanceId);
        }

        public static Result XMLDistributedLockFileEx(string AccessPoint, string Token, string Uri, string InstanceId, string HostName, bool CheckOut, bool Refresh)
        {
            Result r = Call<Result>(AccessPoint, Token, "LockFile",
                new { Path = Uri, InstanceId = InstanceId, HostName = HostName, CheckOut = CheckOut, Refresh = Refresh });
            if (InstanceId != ClientOSEnv.InstanceId)
                return r; // not this device's lock
            if (r.Success)
                FileLocksTable.AddLock(Uri, CheckOut ? "checkout" : "lock");
            else if (r.Reason == FAILED_REASON.LOCK_BELONGS_TO_OTHER.ToString())
                FileLocksTable.RemoveLock(Uri);
            return r;
        }

        public static Result XMLDistributedLockFileEx(string CloudPath, bool CheckOut, bool Refresh)
        {
            return XMLDistributedLockFileEx(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, CloudPath, ClientOSEnv.InstanceId,
                Environment.MachineName, CheckOut, Refresh);
        }

        public static Result XMLDistributedUnLockFileEx(string AccessPoint, string Token, string Uri, string InstanceId)
        {
            Result r = Call<Result>(AccessPoint, Token, "UnlockFile", new { Path = Uri, InstanceId = InstanceId });
            if (r.Success && InstanceId == ClientOSEnv.InstanceId)
                FileLocksTable.RemoveLock(Uri);
            return r;
        }

        public static Result XMLDistributedUnLockFileEx(string CloudPath)
        {
            return XMLDistributedUnLockFileEx(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, CloudPath, ClientOSEnv.InstanceId);
        }

        // Success with Reason = the holder when the path is locked, Reason "" when it is not
        public static Result XMLDistributedIsLockedFileEx(string CloudPath)
        {
            return Call<Result>("IsLockedFile", new { Path = CloudPath });
        }

        public static void XANodeResponse(string CmdId, string Text, bool Success)
        {
            Call<Result>("XANodeResponse", new { InstanceId = ClientOSEnv.InstanceId, CmdId = CmdId, Text = Text, Success = Success });
        }

        // the next command queued for this device, or Success false with Cmd "NOP"
        public static NodeRequestResult XANodeRequest(bool IsSynced)
        {
            return Call<NodeRequestResult>("XANodeRequest", new { InstanceId = ClientOSEnv.InstanceId, IsSynced = IsSynced });
        }

        internal static T Call<T>(string Method, object Args) where T : Result, new()
        {
            return Call<T>(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, Method, Args);
        }

        internal static T Call<T>(string AccessPoint, string Token, string Method, object Args) where T : Result, new()
        {
            StringContent body = new StringContent(JsonConvert.SerializeObject(Args), Encoding.UTF8, "application/json");
            using (HttpResponseMessage resp = Send(AccessPoint, Token, HttpMethod.Post, "api/" + Method, body))
            {
                T r = resp == null ? Unreachable<T>() : ReadResult<T>(resp);
                NodeRequestResult nr = r as NodeRequestResult;
                if (!r.Success && (nr == null || nr.Cmd != "NOP"))
                    GTrace.TraceW("[CloudAPI][" + Method + "]failed:" + r.Reason);
                return r;
            }
        }

        // the cloud's answer (headers read, content still to read), null when the cloud cannot be reached
        internal static HttpResponseMessage Send(string AccessPoint, string Token, HttpMethod Verb, string RelUrl, HttpContent Content)
        {
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(Verb, AccessPoint + RelUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token ?? "");
                req.Content = Content;
                HttpResponseMessage resp = mHttp.Send(req, HttpCompletionOption.ResponseHeadersRead);
                TraceCounter.WOS_IS_OFFLINE = false;
                return resp;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CloudAPI][" + RelUrl + "]unreachable:" + AccessPoint + "," + ex.Message);
                TraceCounter.WOS_IS_OFFLINE = true;
                return null;
            }
        }

        internal static T ReadResult<T>(HttpResponseMessage Resp) where T : Result, new()
        {
            try
            {
                using (StreamReader sr = new StreamReader(Resp.Content.ReadAsStream(), Encoding.UTF8))
                {
                    T r = JsonConvert.DeserializeObject<T>(sr.ReadToEnd());
                    if (r != null)
                        return r;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CloudAPI][reply]" + (int)Resp.StatusCode + "," + ex.Message);
            }
            return new T { Success = false, Reason = "bad reply from the cloud: " + (int)Resp.StatusCode };
        }

        internal static T Unreachable<T>() where T : Result, new()
        {
            return new T { Success = false, Reason = FAILED_REASON.CLOUD_UNREACHABLE.ToString() };
        }
    }
}
