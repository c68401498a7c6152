using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using CloudStub;
using Newtonsoft.Json.Linq;
using SMBLibrary;
using Xunit;

namespace PelleNex.Tests
{
    // distributed file locks, open-file tracking, check-out and check-in, against the stand-in cloud
    [Collection("client")]
    public class LockTests
    {
        private readonly ClientFixture mClient;

        public LockTests(ClientFixture client)
        {
            mClient = client;
        }

        private static string Unique(string prefix)
        {
            return "/" + prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
        }

        // a colleague's file in the cloud, listed on the drive; answers its cloud path ("/name")
        private string NewCloudFile(SmbSession smb, string text)
        {
            string path = Unique("lock");
            mClient.CloudPut(path, text);
            Assert.True(ClientFixture.WaitUntil(() => smb.List("").Contains(path.Substring(1)), 60));
            return path;
        }

        private bool LockedByMe(string path)
        {
            return mClient.CloudPost("api/GetDistributedLocks", "{}").Contains(ClientOSEnv.InstanceId + ":" + path + "\"");
        }

        // a lock taken or released in the cloud by another device (the colleague's unless told)
        private string CloudLock(string path, bool take = true, string token = ClientFixture.OtherToken, string instance = "colleague-box", string host = "colleaguepc")
        {
            return mClient.CloudPost(take ? "api/LockFile" : "api/UnlockFile",
                new JObject { ["Path"] = path, ["InstanceId"] = instance, ["HostName"] = host }.ToString(), token);
        }

        private static string FilePage(string page, string path)
        {
            return ClientFixture.Post("/mmc/" + page + ".js", new JObject { ["filePath"] = path }.ToString());
        }

        // sets policy settings as the UI does and restarts the lock manager, which reads them when it starts;
        // answers the values they had
        private static string[] SetPolicy(params string[] nameValues)
        {
            string[] old = (string[])nameValues.Clone();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                old[i + 1] = WOSSettings.GetString(nameValues[i]) ?? "";
                ClientFixture.SaveSetting(nameValues[i], nameValues[i + 1]);
            }
            CloudFileLockMgr.Stop();
            CloudFileLockMgr.Start();
            return old;
        }

        private static byte[] Bytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        [Fact]
        public void WritingTakesTheCloudLockAndAColleaguesLockDeniesIt()
        {
            using (SmbSession smb = new SmbSession())
            {
                string mine = NewCloudFile(smb, "mine");
                smb.Write(mine.Substring(1), Bytes("changed"));
                Assert.True(LockedByMe(mine));

                string theirs = NewCloudFile(smb, "theirs");
                CloudLock(theirs);
                ClientFixture.UiCommands();
                object reader, writer;
                Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out reader, theirs.Substring(1), false, CreateDisposition.FILE_OPEN));
                Assert.Equal(NTStatus.STATUS_ACCESS_DENIED, smb.Open(out writer, theirs.Substring(1), true, CreateDisposition.FILE_OPEN));
                Assert.Equal(NTStatus.STATUS_ACCESS_DENIED, CloudFileHandleMgr.OpenExistingFile(out writer, theirs, false, "test").StatusCode);
                smb.Store.CloseFile(reader);
                Assert.Contains(ClientFixture.UiCommands(), c => c.Contains("Locked by:colleague"));
                Assert.Equal("theirs", Encoding.UTF8.GetString(smb.Read(theirs.Substring(1))));
                // the denied open leaves nothing open behind it
                Assert.DoesNotContain(theirs, ClientFixture.Get("/clientfs/handles"));
                CloudLock(theirs, false);

                string[] old = SetPolicy("EnableDistributedLocking", "false");
                try
                {
                    string free = NewCloudFile(smb, "free");
                    smb.Write(free.Substring(1), Bytes("changed"));
                    Assert.False(LockedByMe(free));
                }
                finally
                {
                    SetPolicy(old);
                }
            }
        }

        [Fact]
        public void ALockProcessHoldingAFileOpenLocksItUntilItIsStale()
        {
            string mount = Path.Combine(mClient.Profile, "mount");
            string path = Unique("held");
            mClient.CloudPut(path, "held");
            Directory.CreateDirectory(mount);
            File.WriteAllText(mount + path, "held");
            string[] old = SetPolicy("MacLockProcess", "tail", "DriveMountPoint", mount);
            Process tail = Process.Start("tail", "-f " + mount + path);
            try
            {
                Assert.True(ClientFixture.WaitUntil(() => LockedByMe(path), 60));
                Assert.Contains("]tail", ClientFixture.Get("/clientfs/locks"));
                tail.Kill();
                tail.WaitForExit();
                Assert.True(ClientFixture.WaitUntil(() => !LockedByMe(path), 60));
            }
            finally
            {
                if (!tail.HasExited)
                    tail.Kill();
                SetPolicy(old);
            }
        }

        [Fact]
        public void LockPagesListTheLocksThisDeviceHolds()
        {
            using (SmbSession smb = new SmbSession())
            {
                string mine = NewCloudFile(smb, "mine");
                smb.Write(mine.Substring(1), Bytes("changed"));
                Assert.Contains(mine + "\nStatus:locked", ClientFixture.Get("/clientfs/locks").Replace("\r", ""));
                Assert.Contains(mine, ClientFixture.Get("/mmc/locked_files.js"));
            }
        }

        [Fact]
        public void FileLockMgrTellsMineFromTheColleaguesAndUnlocks()
        {
            string mine = Unique("mine"), theirs = Unique("theirs");
            mClient.CloudPut(mine, "mine");
            mClient.CloudPut(theirs, "theirs");
            Assert.True(NamespaceAPIBase.XMLDistributedLockFileEx(mine, false, false).Success);
            CloudLock(theirs);
            try
            {
                List<FileLock> all = FileLockMgr.GetAllLockedFiles();
                FileLock m = all.Find(l => l.FileUri == mine), t = all.Find(l => l.FileUri == theirs);
                Assert.Equal(FileLockMode.FileLockedByMe, m.LockMode);
                Assert.Equal("owner", m.LockUserName);
                Assert.Equal(FileLockMode.FileLockedByOtherUser, t.LockMode);
                Assert.Equal("colleague", t.LockUserName);

                List<FileLock> box = FileLockMgr.GetAllLockedFilesFromThisBox();
                Assert.Contains(box, l => l.FileUri == mine);
                Assert.DoesNotContain(box, l => l.FileUri == theirs);

                FileLockMgr.UnlockFile(mine);
                FileLockMgr.UnlockFile(theirs);
                Assert.False(LockedByMe(mine));
                Assert.DoesNotContain(FileLockMgr.GetAllLockedFilesFromThisBox() ?? new List<FileLock>(), l => l.FileUri == mine);
                Assert.Contains(FileLockMgr.GetAllLockedFiles(), l => l.FileUri == theirs);
            }
            finally
            {
                CloudLock(theirs, false);
            }
        }

        [Fact]
        public void CheckOutHoldsTheLockUntilCheckInUploads()
        {
            using (SmbSession smb = new SmbSession())
            {
                string edited = NewCloudFile(smb, "before"), untouched = NewCloudFile(smb, "untouched"), theirs = NewCloudFile(smb, "theirs");
                Assert.Contains(ClientFixture.Ok, FilePage("check_out", edited));
                Assert.Contains(ClientFixture.Ok, FilePage("check_out", untouched));
                Assert.Contains(edited, ClientFixture.Get("/mmc/pending_checkins.js"));
                Assert.True(LockedByMe(edited) && LockedByMe(untouched));

                smb.Write(edited.Substring(1), Bytes("after"));
                Assert.Contains(ClientFixture.Ok, FilePage("check_in", edited));
                Assert.Contains(ClientFixture.Ok, FilePage("check_in", untouched));
                string cloudFile = Path.Combine(mClient.CloudRoot, edited.Substring(1));
                Assert.True(ClientFixture.WaitUntil(() => File.ReadAllText(cloudFile) == "after", 60));
                Assert.False(LockedByMe(edited) || LockedByMe(untouched));
                string pending = ClientFixture.Get("/mmc/pending_checkins.js");
                Assert.DoesNotContain(edited, pending);
                Assert.DoesNotContain(untouched, pending);

                CloudLock(theirs);
                try
                {
                    Assert.Contains("File is locked by colleague at colleaguepc", FilePage("check_out", theirs));
                }
                finally
                {
                    CloudLock(theirs, false);
                }
                Assert.Contains("Missing file name", ClientFixture.Post("/mmc/check_out.js", null));
                Assert.Contains("Missing file name", ClientFixture.Post("/mmc/check_in.js", null));
            }
        }

        [Fact]
        public void FailedAndLostLocksWaitFifteenSecondsAndOpenLocksDoNotGoStale()
        {
            string path = Unique("states");
            mClient.CloudPut(path, "states");
            CloudLock(path);
            CloudFileLock cl = new CloudFileLock(path);
            try
            {
                Assert.Equal(CloudFileLockStatus.failed_to_lock, cl.Lock());
                Assert.Contains("colleague", cl.LastLockFailedReason);
                CloudLock(path, false);
                Assert.Equal(CloudFileLockStatus.failed_to_lock, cl.Lock());
                Assert.False(LockedByMe(path));
                cl.LastCloudRefreshTime = DateTime.Now.AddSeconds(-16);
                Assert.Equal(CloudFileLockStatus.locked, cl.Lock());
                Assert.True(LockedByMe(path));

                // the lock is removed in the cloud and the colleague takes it: the refresh finds it lost
                CloudLock(path, false, ClientFixture.Token, ClientOSEnv.InstanceId);
                CloudLock(path);
                Assert.Contains(FileLockMgr.GetAllLockedFilesFromThisBox(), l => l.FileUri == path);
                cl.Refresh();
                Assert.Equal(CloudFileLockStatus.lock_lost, cl.LockStatus);
                Assert.DoesNotContain(FileLockMgr.GetAllLockedFilesFromThisBox(), l => l.FileUri == path);
                Assert.Equal(CloudFileLockStatus.failed_to_lock, cl.Lock());

                // stale once no running process holds it open and it was last seen over 10 s ago
                Process ended = Process.Start("true");
                ended.WaitForExit();
                cl.AddOpenFile(new DriveOpenFile { ProcessId = Environment.ProcessId, ProcessName = "tail", FilePath = path });
                CloudFileLock gone = new CloudFileLock(path);
                gone.AddOpenFile(new DriveOpenFile { ProcessId = ended.Id, ProcessName = "tail", FilePath = path });
                cl.LastLocalRefreshTime = gone.LastLocalRefreshTime = DateTime.Now.AddSeconds(-11);
                Assert.False(gone.LockStaled);
                cl.VerifyLockFileObject();
                gone.VerifyLockFileObject();
                Assert.False(cl.LockStaled);
                Assert.True(gone.LockStaled);
            }
            finally
            {
                CloudLock(path, false);
            }
        }

        [Fact]
        public void LockListParsingTellsOtherHostsAndAges()
        {
            string laptop = Unique("laptop"), old = Unique("old"), future = Unique("future");
            foreach (string p in new string[] { laptop, old, future })
                mClient.CloudPut(p, "x");
            // the same user on another computer
            CloudLock(laptop, true, ClientFixture.Token, "laptop-box", "laptop");
            Assert.True(NamespaceAPIBase.XMLDistributedLockFileEx(old, false, false).Success);
            Assert.True(NamespaceAPIBase.XMLDistributedLockFileEx(future, false, false).Success);
            SetCloudLockTime(old, DateTime.UtcNow.AddMinutes(-90));
            SetCloudLockTime(future, DateTime.UtcNow.AddMinutes(30));
            try
            {
                List<FileLock> all = FileLockMgr.GetAllLockedFiles();
                FileLock l = all.Find(f => f.FileUri == laptop);
                Assert.Equal(FileLockMode.FileLockedByOtherUser, l.LockMode);
                Assert.Equal("owner", l.LockUserName);
                Assert.Equal("laptop", l.LockProcess);
                Assert.Equal(90, all.Find(f => f.FileUri == old).LockedMinutesAgo);
                Assert.Equal(0, all.Find(f => f.FileUri == future).LockedMinutesAgo);
            }
            finally
            {
                CloudLock(laptop, false, ClientFixture.Token, "laptop-box");
                NamespaceAPIBase.XMLDistributedUnLockFileEx(old);
                NamespaceAPIBase.XMLDistributedUnLockFileEx(future);
            }
        }

        // the stand-in has no call that ages a lock: set the time of its lock record
        private void SetCloudLockTime(string path, DateTime utc)
        {
            IDictionary locks = (IDictionary)typeof(CloudServer).GetField("mLocks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mClient.Cloud);
            object l = locks[path];
            l.GetType().GetField("Time").SetValue(l, utc);
        }
    }
}
