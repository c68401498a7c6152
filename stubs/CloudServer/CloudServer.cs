// The stand-in for the cloud server: it serves the calls that the client makes (src/PelleNex/NamespaceAPI.cs,
// NamespaceAPIBase.cs, src/ClientCoreSDKBase.cs) on a folder on disk, keeping its other state in memory.
//
// Every call carries the token as "Authorization: Bearer TOKEN"; a token that is neither --token nor --other-token
// gets {"Success":false,"Reason":"Authentication_Token_Expired"}. Calls made with --other-token act as that other
// user: their changes enter the change log under their name and their locks belong to them.
//
// Client calls: POST /api/{method} with the arguments as a JSON object, answered with a JSON result;
//   file content: GET /api/file?path=/a/b (the bytes, Content-Length = size), PUT /api/file?path=/a/b (the bytes).
//
// The portal's part, three admin calls (POST JSON, token required):
//   POST /admin/queuecommand  {"instance":ID,"cmd":CMD,"para":TEXT}
//        queues the command for that device, adds the "cmdchannel" change for it; answers {"Success":true,"CmdId":...}
//   POST /admin/commandresult {"cmdId":CMDID}
//        answers {"Success":true,"Answered":false} until the device answered, then
//        {"Success":true,"Answered":true,"CmdSuccess":true|false,"Text":...}
//   POST /admin/link   {"instance":ID,"cloudFolder":"/f","localFolder":"/home/u/f"}
//   POST /admin/unlink {"instance":ID,"cloudFolder":"/f"}
//        link (creating the cloud folder if missing) or unlink a cloud folder to that device's local folder,
//        adding "linked_folder_added" / "linked_folder_removed"
// e.g. curl -s -X POST -H 'Authorization: Bearer TOKEN' -d '{"instance":"ID","cmd":"GetVersion","para":""}' \
//          http://127.0.0.1:PORT/admin/queuecommand
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStub
{
    public class CloudServer
    {
        private const uint PermAll = 0x78; // read | write | delete | list (PelleNex.AccessRight)

        private class CloudError : Exception
        {
            public CloudError(string reason) : base(reason) { }
        }

        private class Change
        {
            public long ChangeId { get; set; }
            public string Action { get; set; }
            public string ResolvedFileName { get; set; }
            public string Trace { get; set; }
            public string UserEmail { get; set; }
            public string ResolvedUserId { get; set; }
        }

        private class DistLock
        {
            public string Path;
            public string User;
            public string Instance;
            public string Host;
            public DateTime Time;
            public bool CheckOut;
        }

        private class Attached
        {
            public string CloudFolder { get; set; }
            public string LocalFolder { get; set; }
            public string OwnerId { get; set; }
            public string HostId { get; set; }
            public int Type { get; set; } // LinkedFolderType.ATTACHED_FOLDER
            public string HostName { get; set; }
        }

        private class NodeCmd
        {
            public string CmdId;
            public string Cmd;
            public string Para;
            public bool Answered;
            public bool Success;
            public string Text;
        }

        private readonly int mPort;
        private readonly string mRoot;
        private readonly Dictionary<string, string> mUsers = new Dictionary<string, string>();
        private readonly object mLock = new object();
        private readonly List<Change> mChanges = new List<Change>();
        private long mLastChangeId = 0;
        private readonly Dictionary<string, DistLock> mLocks = new Dictionary<string, DistLock>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<Attached>> mAttached = new Dictionary<string, List<Attached>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Queue<NodeCmd>> mQueues = new Dictionary<string, Queue<NodeCmd>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, NodeCmd> mCmds = new Dictionary<string, NodeCmd>();
        private HttpListener mListener;
        private Thread mThread;

        public int PollMs { get; set; } = 5000;
        public long QuotaGB { get; set; } = 10;
        public string Root { get { return mRoot; } }

        public CloudServer(int port, string root, string token, string user, string otherToken, string otherUser)
        {
            mPort = port;
            mRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            Directory.CreateDirectory(mRoot);
            mUsers[token] = user ?? "owner";
            if (!string.IsNullOrEmpty(otherToken))
                mUsers[otherToken] = otherUser ?? "colleague";
        }

        public void Start()
        {
            mListener = new HttpListener();
            mListener.Prefixes.Add("http://127.0.0.1:" + mPort + "/");
            mListener.Prefixes.Add("http://localhost:" + mPort + "/");
            mListener.Start();
            mThread = new Thread(ListenLoop);
            mThread.IsBackground = true;
            mThread.Start();
        }

        public void Stop()
        {
            if (mListener == null)
                return;
            mListener.Close();
            mThread.Join(5000);
            mListener = null;
        }

        private void ListenLoop()
        {
            HttpListener listener = mListener;
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
                string user;
                mUsers.TryGetValue(token, out user);

                if (path == "/api/file")
                {
                    HandleFile(ctx, user);
                    return;
                }

                string body;
                using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = sr.ReadToEnd();
                }
                JObject args = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                JObject result;
                if (user == null)
                {
                    result = Fail("Authentication_Token_Expired");
                }
                else
                {
                    try
                    {
                        lock (mLock)
                        {
                            result = Dispatch(path, args, user);
                        }
                    }
                    catch (CloudError ce)
                    {
                        result = Fail(ce.Message);
                    }
                }
                Console.WriteLine("[cloud]" + path + "," + user + ": " + (bool)result["Success"] + " " + result["Reason"]);
                Reply(ctx, 200, result);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[cloud]" + path + " ex: " + ex.Message);
                try
                {
                    Reply(ctx, 500, Fail(ex.Message));
                }
                catch (Exception)
                {
                }
            }
        }

        private JObject Dispatch(string path, JObject a, string user)
        {
            switch (path)
            {
                case "/api/XADir": return ListDir(Str(a, "Container"));
                case "/api/CreateFolder": EnsureFolder(Norm(Str(a, "Path")), user); return Ok();
                case "/api/DeleteFile": return DeleteFile(Str(a, "Path"), user);
                case "/api/DeleteFolder": return DeleteFolder(Str(a, "Path"), user);
                case "/api/MoveFile": return Move(Str(a, "From"), Str(a, "To"), Bool(a, "Overwrite"), user);
                case "/api/CopyFolder": return CopyFolder(Str(a, "From"), Str(a, "To"), user);
                case "/api/XAPollSysStatus": return Poll((long)(a.GetValue("LastChangeIndex", StringComparison.OrdinalIgnoreCase) ?? 0));
                case "/api/AddStorage":
                    JObject d = (JObject)a.GetValue("Descr", StringComparison.OrdinalIgnoreCase) ?? new JObject();
                    return Link(Str(d, "HostId"), Str(a, "CloudFolder"), Str(d, "Loc"), user, false);
                case "/api/StopSync":
                case "/api/RemoveStorage": return Unlink(Str(a, "InstanceId"), Str(a, "CloudFolder"), user, false);
                case "/api/GetAttachedFolders":
                    JObject r = Ok();
                    r["AttachedFolders"] = JArray.FromObject(AttachedOf(Str(a, "InstanceId")));
                    return r;
                case "/api/GetDistributedLocks": return ListLocks(user);
                case "/api/LockFile": return LockFile(Str(a, "Path"), user, Str(a, "InstanceId"), Str(a, "HostName"), Bool(a, "CheckOut"), Bool(a, "Refresh"));
                case "/api/UnlockFile": return UnlockFile(Str(a, "Path"), user, Str(a, "InstanceId"));
                case "/api/IsLockedFile": return IsLocked(Str(a, "Path"));
                case "/api/XANodeRequest": return NodeRequest(Str(a, "InstanceId"));
                case "/api/XANodeResponse": return NodeResponse(Str(a, "CmdId"), Str(a, "Text"), Bool(a, "Success"));
                case "/admin/queuecommand": return QueueCommand(Str(a, "instance"), Str(a, "cmd"), Str(a, "para"), user);
                case "/admin/commandresult": return CommandResult(Str(a, "cmdId"));
                case "/admin/link": return Link(Str(a, "instance"), Str(a, "cloudFolder"), Str(a, "localFolder"), user, true);
                case "/admin/unlink": return Unlink(Str(a, "instance"), Str(a, "cloudFolder"), user, true);
                default: return Fail("UNKNOWN_METHOD");
            }
        }

        #region files

        private void HandleFile(HttpListenerContext ctx, string user)
        {
            if (user == null)
            {
                Reply(ctx, 401, Fail("Authentication_Token_Expired"));
                return;
            }
            string cloudPath = Norm(ctx.Request.QueryString["path"]);
            string local = Local(cloudPath);
            if (ctx.Request.HttpMethod == "GET")
            {
                FileStream fs;
                lock (mLock)
                {
                    if (!File.Exists(local))
                    {
                        Reply(ctx, 404, Fail("FILE_NOT_FOUND"));
                        return;
                    }
                    fs = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                using (fs)
                {
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "application/octet-stream";
                    ctx.Response.ContentLength64 = fs.Length;
                    fs.CopyTo(ctx.Response.OutputStream);
                    ctx.Response.Close();
                }
                Console.WriteLine("[cloud]GET " + cloudPath + "," + user);
                return;
            }
            if (ctx.Request.HttpMethod != "PUT")
            {
                Reply(ctx, 405, Fail("UNKNOWN_METHOD"));
                return;
            }
            string tmp = Path.Combine(Path.GetTempPath(), "cloudserver-upload-" + Guid.NewGuid().ToString("N"));
            using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            {
                ctx.Request.InputStream.CopyTo(fs);
            }
            JObject result;
            try
            {
                lock (mLock)
                {
                    if (Directory.Exists(local))
                        throw new CloudError("NAME_COLLISION");
                    EnsureFolder(Parent(cloudPath), user);
                    File.Move(tmp, local, true);
                    Log("updatefile", cloudPath, "", user);
                }
                result = Ok();
            }
            catch (CloudError ce)
            {
                result = Fail(ce.Message);
            }
            finally
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            Console.WriteLine("[cloud]PUT " + cloudPath + "," + user + ": " + result["Success"]);
            Reply(ctx, 200, result);
        }

        private JObject ListDir(string container)
        {
            string dir = Local(Norm(container));
            if (!Directory.Exists(dir))
                return Fail("DIR_NOT_FOUND");
            JArray contents = new JArray();
            foreach (FileSystemInfo fsi in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                bool isFolder = fsi is DirectoryInfo;
                long size = isFolder ? 0 : ((FileInfo)fsi).Length;
                contents.Add(JObject.FromObject(new
                {
                    Key = fsi.Name,
                    DisplayName = fsi.Name,
                    Context = "",
                    IsFolder = isFolder,
                    Size = size,
                    LastModifiedTime = fsi.LastWriteTimeUtc,
                    CreationTime = fsi.CreationTimeUtc,
                    ETag = size + "-" + fsi.LastWriteTimeUtc.Ticks,
                    Perm = PermOf(fsi)
                }));
            }
            JObject r = Ok();
            r["Marker"] = null;
            r["Contents"] = contents;
            return r;
        }

        // the owner's mode bits of an entry on disk stand for the cloud's permission on it (root reads and writes it
        // anyway): without read (chmod u-r) a folder may not be listed, without write (chmod u-w) not written or deleted
        private static uint PermOf(FileSystemInfo fsi)
        {
            uint perm = PermAll;
            if (OperatingSystem.IsWindows())
                return perm;
            if ((fsi.UnixFileMode & UnixFileMode.UserRead) == 0)
                perm &= ~0x40u;
            if ((fsi.UnixFileMode & UnixFileMode.UserWrite) == 0)
                perm &= ~0x30u;
            return perm;
        }

        private JObject DeleteFile(string path, string user)
        {
            string cloudPath = Norm(path);
            string local = Local(cloudPath);
            if (!File.Exists(local))
                return Fail("FILE_NOT_FOUND");
            File.Delete(local);
            Log("deletefile", cloudPath, "", user);
            return Ok();
        }

        private JObject DeleteFolder(string path, string user)
        {
            string cloudPath = Norm(path);
            string local = Local(cloudPath);
            if (cloudPath == "/")
                return Fail("ACCESS_DENIED");
            if (!Directory.Exists(local))
                return Fail("DIR_NOT_FOUND");
            Directory.Delete(local, true);
            Log("deletefolder", cloudPath, "", user);
            return Ok();
        }

        // a file or a folder; a file replaces the one at the destination, a folder only with Overwrite
        private JObject Move(string from, string to, bool overwrite, string user)
        {
            string src = Norm(from), dst = Norm(to);
            string lsrc = Local(src), ldst = Local(dst);
            bool isFile = File.Exists(lsrc);
            if (!isFile && !Directory.Exists(lsrc))
                return Fail("FILE_NOT_FOUND");
            if (src == "/" || dst == "/" || dst.StartsWith(src + "/"))
                return Fail("ACCESS_DENIED");
            if (src == dst)
                return Ok();
            EnsureFolder(Parent(dst), user);
            if (isFile)
            {
                if (Directory.Exists(ldst))
                    return Fail("NAME_COLLISION");
                File.Move(lsrc, ldst, true);
            }
            else
            {
                if (File.Exists(ldst))
                    return Fail("NAME_COLLISION");
                if (Directory.Exists(ldst))
                {
                    if (!overwrite)
                        return Fail("NAME_COLLISION");
                    Directory.Delete(ldst, true);
                }
                Directory.Move(lsrc, ldst);
            }
            if (Parent(src) == Parent(dst))
                Log("rename", dst, "^^" + Name(src), user);
            else
                Log(isFile ? "movefile" : "movefolderfiles", src, "to:" + dst, user);
            return Ok();
        }

        private JObject CopyFolder(string from, string to, string user)
        {
            string src = Norm(from), dst = Norm(to);
            string lsrc = Local(src), ldst = Local(dst);
            if (!Directory.Exists(lsrc))
                return Fail("DIR_NOT_FOUND");
            if (dst == src || dst.StartsWith(src + "/"))
                return Fail("ACCESS_DENIED");
            EnsureFolder(Parent(dst), user);
            CopyDir(lsrc, ldst);
            Log("copyfolderfiles", src, "to:" + dst, user);
            return Ok();
        }

        private static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src))
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src))
                CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        // creates the folder and any missing parent, each with its createdir change
        private void EnsureFolder(string cloudPath, string user)
        {
            string cur = "";
            foreach (string seg in cloudPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                cur += "/" + seg;
                string local = Local(cur);
                if (Directory.Exists(local))
                    continue;
                if (File.Exists(local))
                    throw new CloudError("NAME_COLLISION");
                Directory.CreateDirectory(local);
                Log("createdir", cur, "", user);
            }
        }

        #endregion

        #region change log, poll, attached folders

        private void Log(string action, string path, string trace, string user)
        {
            long id = Math.Max(DateTime.UtcNow.Ticks, mLastChangeId + 1);
            mLastChangeId = id;
            mChanges.Add(new Change { ChangeId = id, Action = action, ResolvedFileName = path, Trace = trace, UserEmail = user, ResolvedUserId = user });
        }

        private JObject Poll(long lastChangeIndex)
        {
            long used = 0;
            foreach (string f in Directory.EnumerateFiles(mRoot, "*", SearchOption.AllDirectories))
                used += new FileInfo(f).Length;
            JObject r = Ok();
            r["PollingInterval"] = PollMs;
            r["FileChanges"] = JArray.FromObject(mChanges.Where(c => c.ChangeId > lastChangeIndex).ToList());
            r["Quota"] = QuotaGB;
            r["Used"] = used;
            return r;
        }

        private List<Attached> AttachedOf(string instance)
        {
            List<Attached> list;
            if (!mAttached.TryGetValue(instance ?? "", out list))
            {
                list = new List<Attached>();
                mAttached[instance ?? ""] = list;
            }
            return list;
        }

        private JObject Link(string instance, string cloudFolder, string localFolder, string user, bool portal)
        {
            if (string.IsNullOrEmpty(instance) || string.IsNullOrEmpty(localFolder))
                return Fail("MISSING_PARAMETER");
            string folder = Norm(cloudFolder);
            if (folder == "/")
                return Fail("ACCESS_DENIED");
            EnsureFolder(folder, user);
            List<Attached> list = AttachedOf(instance);
            // listed as the client names an attached folder: "f", not "/f"
            list.RemoveAll(x => string.Equals(x.CloudFolder, folder.Substring(1), StringComparison.OrdinalIgnoreCase));
            list.Add(new Attached { CloudFolder = folder.Substring(1), LocalFolder = localFolder, OwnerId = user, HostId = instance, Type = 0, HostName = "" });
            if (portal)
                Log("linked_folder_added", folder, folder, user);
            return Ok();
        }

        private JObject Unlink(string instance, string cloudFolder, string user, bool portal)
        {
            string folder = Norm(cloudFolder);
            if (AttachedOf(instance).RemoveAll(x => string.Equals(x.CloudFolder, folder.Substring(1), StringComparison.OrdinalIgnoreCase)) == 0)
                return Fail("DROP_FOLDER_NOT_FOUND");
            if (portal)
                Log("linked_folder_removed", folder, folder, user);
            return Ok();
        }

        #endregion

        #region locks

        // Name "instance:path", Value lines: path, host, user, lock time, lock|checkout, ownedlock|otherlock
        private JObject ListLocks(string user)
        {
            JArray list = new JArray();
            foreach (DistLock l in mLocks.Values)
            {
                string value = string.Join("\n", l.Path, l.Host, l.User, l.Time.ToString("o"),
                    l.CheckOut ? "checkout" : "lock", l.User == user ? "ownedlock" : "otherlock");
                list.Add(new JObject { ["Name"] = l.Instance + ":" + l.Path, ["Value"] = value });
            }
            JObject r = Ok();
            r["MetaList"] = list;
            return r;
        }

        // a lock held by another: refused with the holder's user as Reason and its host as Context;
        // a refresh of a lock that is no longer this device's: LOCK_BELONGS_TO_OTHER
        private JObject LockFile(string path, string user, string instance, string host, bool checkOut, bool refresh)
        {
            string cloudPath = Norm(path);
            Local(cloudPath);
            DistLock l;
            if (mLocks.TryGetValue(cloudPath, out l))
            {
                if (l.User != user || !string.Equals(l.Instance, instance, StringComparison.OrdinalIgnoreCase))
                {
                    JObject f = Fail(refresh ? "LOCK_BELONGS_TO_OTHER" : l.User);
                    f["Context"] = refresh ? l.User + "@" + l.Host : l.Host;
                    return f;
                }
                l.CheckOut |= checkOut;
                return Ok();
            }
            mLocks[cloudPath] = new DistLock { Path = cloudPath, User = user, Instance = instance, Host = host, Time = DateTime.UtcNow, CheckOut = checkOut };
            return Ok();
        }

        private JObject UnlockFile(string path, string user, string instance)
        {
            string cloudPath = Norm(path);
            DistLock l;
            if (!mLocks.TryGetValue(cloudPath, out l))
                return Ok();
            if (l.User != user || !string.Equals(l.Instance, instance, StringComparison.OrdinalIgnoreCase))
            {
                JObject f = Fail("LOCK_BELONGS_TO_OTHER");
                f["Context"] = l.User + "@" + l.Host;
                return f;
            }
            mLocks.Remove(cloudPath);
            return Ok();
        }

        // Success with Reason = the holder when locked, Reason "" when not
        private JObject IsLocked(string path)
        {
            DistLock l;
            JObject r = Ok();
            if (mLocks.TryGetValue(Norm(path), out l))
            {
                r["Reason"] = l.User + "@" + l.Host;
                r["Context"] = l.Instance;
            }
            else
            {
                r["Reason"] = "";
            }
            return r;
        }

        #endregion

        #region node commands

        private JObject NodeRequest(string instance)
        {
            Queue<NodeCmd> q;
            if (!mQueues.TryGetValue(instance ?? "", out q) || q.Count == 0)
            {
                JObject nop = Fail("");
                nop["Cmd"] = "NOP";
                return nop;
            }
            NodeCmd c = q.Dequeue();
            JObject r = Ok();
            r["Cmd"] = c.Cmd;
            r["CmdId"] = c.CmdId;
            r["Para"] = c.Para;
            return r;
        }

        private JObject NodeResponse(string cmdId, string text, bool success)
        {
            NodeCmd c;
            if (!mCmds.TryGetValue(cmdId ?? "", out c))
                return Fail("UNKNOWN_COMMAND_ID");
            c.Answered = true;
            c.Success = success;
            c.Text = text;
            return Ok();
        }

        private JObject QueueCommand(string instance, string cmd, string para, string user)
        {
            if (string.IsNullOrEmpty(instance) || string.IsNullOrEmpty(cmd))
                return Fail("MISSING_PARAMETER");
            NodeCmd c = new NodeCmd { CmdId = Guid.NewGuid().ToString("N"), Cmd = cmd, Para = para ?? "" };
            mCmds[c.CmdId] = c;
            Queue<NodeCmd> q;
            if (!mQueues.TryGetValue(instance, out q))
            {
                q = new Queue<NodeCmd>();
                mQueues[instance] = q;
            }
            q.Enqueue(c);
            Log("cmdchannel", "/" + instance, "", user);
            JObject r = Ok();
            r["CmdId"] = c.CmdId;
            return r;
        }

        private JObject CommandResult(string cmdId)
        {
            NodeCmd c;
            if (!mCmds.TryGetValue(cmdId ?? "", out c))
                return Fail("UNKNOWN_COMMAND_ID");
            JObject r = Ok();
            r["Answered"] = c.Answered;
            if (c.Answered)
            {
                r["CmdSuccess"] = c.Success;
                r["Text"] = c.Text;
            }
            return r;
        }

        #endregion

        #region helpers

        // "/a/b" form; no "." or ".." segments
        private static string Norm(string path)
        {
            string[] segs = (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segs.Any(s => s == "." || s == ".."))
                throw new CloudError("ACCESS_DENIED");
            return "/" + string.Join("/", segs);
        }

        private string Local(string cloudPath)
        {
            string full = Path.GetFullPath(Path.Combine(mRoot, Norm(cloudPath).TrimStart('/')));
            if (full != mRoot && !full.StartsWith(mRoot + Path.DirectorySeparatorChar))
                throw new CloudError("ACCESS_DENIED");
            return full;
        }

        private static string Parent(string cloudPath)
        {
            int i = cloudPath.LastIndexOf('/');
            return i <= 0 ? "/" : cloudPath.Substring(0, i);
        }

        private static string Name(string cloudPath)
        {
            return cloudPath.Substring(cloudPath.LastIndexOf('/') + 1);
        }

        private static string Str(JObject a, string name)
        {
            JToken t = a.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return t == null || t.Type == JTokenType.Null ? null : (string)t;
        }

        private static bool Bool(JObject a, string name)
        {
            JToken t = a.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return t != null && t.Type == JTokenType.Boolean && (bool)t;
        }

        private static JObject Ok()
        {
            return new JObject { ["Success"] = true, ["Reason"] = "" };
        }

        private static JObject Fail(string reason)
        {
            return new JObject { ["Success"] = false, ["Reason"] = reason };
        }

        private static void Reply(HttpListenerContext ctx, int status, JObject result)
        {
            byte[] data = Encoding.UTF8.GetBytes(result.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        #endregion
    }
}
