using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SMBLibrary;
using Xunit;

namespace PelleNex.Tests
{
    // the cloud change feed and the cloud's commands to this device
    [Collection("client")]
    public class FeedAndCommandTests
    {
        private readonly ClientFixture mClient;

        public FeedAndCommandTests(ClientFixture client)
        {
            mClient = client;
        }

        [Fact]
        public void EveryKindOfColleagueChangeRefreshesTheDriveAndFileSysDB()
        {
            foreach (string name in new string[] { "changed.txt", "renamed.txt", "moved.txt", "deleted.txt", "sub/keep.txt" })
                mClient.CloudPut("/kinds/" + name, "one");
            using (SmbSession smb = new SmbSession())
            {
                Assert.True(ClientFixture.WaitUntil(() => smb.List("").Contains("kinds") && smb.List("kinds").Contains("deleted.txt") && smb.List("kinds/sub").Contains("keep.txt"), 60));
                Assert.Equal("one", Encoding.UTF8.GetString(smb.Read("kinds/changed.txt")));

                mClient.CloudPut("/kinds/changed.txt", "two, longer");
                Colleague("api/MoveFile", new JObject { ["From"] = "/kinds/renamed.txt", ["To"] = "/kinds/renamed2.txt" });
                Colleague("api/MoveFile", new JObject { ["From"] = "/kinds/moved.txt", ["To"] = "/kinds/sub/moved.txt" });
                Colleague("api/DeleteFile", new JObject { ["Path"] = "/kinds/deleted.txt" });

                Assert.True(ClientFixture.WaitUntil(() => string.Join(",", smb.List("kinds").Where(n => n.EndsWith(".txt")).OrderBy(n => n)) == "changed.txt,renamed2.txt", 60));
                Assert.Contains("moved.txt", smb.List("kinds/sub"));
                Assert.Equal("two, longer", Encoding.UTF8.GetString(smb.Read("kinds/changed.txt")));
            }
            Assert.Equal(11UL, FileSysDB.GetCloudFileInfo("/kinds/changed.txt").Size);
            Assert.Null(FileSysDB.GetCloudFileInfo("/kinds/deleted.txt"));
            Assert.Null(FileSysDB.GetCloudFileInfo("/kinds/renamed.txt"));
        }

        [Fact]
        public void AFeedStartedAgainGoesOnFromTheSavedChangeId()
        {
            long saved = ColleaguePutHandled("/before-restart.txt");
            Recorder seen = new Recorder();
            FileChangeManager restarted = new FileChangeManager(); // as FileChangeManager.Start makes it at a start
            try
            {
                restarted.SubscribeToChange(seen);
                mClient.CloudPut("/after-restart.txt", "new");
                Assert.True(ClientFixture.WaitUntil(() => seen.Text().Contains("/after-restart.txt"), 45));
                Assert.DoesNotContain("/before-restart.txt", seen.Text());
                Assert.All(seen.Entries(), e => Assert.True(e.ChangeId > saved));
            }
            finally
            {
                restarted.StopMonitor();
            }
        }

        [Fact]
        public void RenamesAndMovesReachSubscribersWithBothPaths()
        {
            mClient.CloudPut("/forms/a.txt", "a");
            ColleaguePutHandled("/forms-root.txt");
            Recorder seen = new Recorder();
            FileChangeManager.Subscribe(seen);
            try
            {
                Colleague("api/MoveFile", new JObject { ["From"] = "/forms/a.txt", ["To"] = "/forms/b.txt" });        // rename, ^^a.txt
                Colleague("api/MoveFile", new JObject { ["From"] = "/forms-root.txt", ["To"] = "/forms-root2.txt" }); // rename at the root
                Colleague("api/MoveFile", new JObject { ["From"] = "/forms/b.txt", ["To"] = "/forms-to/b.txt" });     // movefile, to:/forms-to/b.txt
                Colleague("api/MoveFile", new JObject { ["From"] = "/forms-to", ["To"] = "/forms/inner" });           // movefolderfiles
                Assert.True(ClientFixture.WaitUntil(() => seen.Text().Contains("/forms/inner"), 60));
                string text = seen.Text();
                Assert.Contains("FILE_ACTION_RENAMED_OLD_NAME /forms/a.txt\n", text);
                Assert.Contains("FILE_ACTION_RENAMED_NEW_NAME /forms/b.txt</forms/a.txt\n", text);
                Assert.Contains("FILE_ACTION_RENAMED_OLD_NAME /forms-root.txt\n", text);
                Assert.Contains("FILE_ACTION_RENAMED_NEW_NAME /forms-root2.txt</forms-root.txt\n", text);
                Assert.Contains("FILE_ACTION_REMOVED /forms/b.txt\n", text);
                Assert.Contains("FILE_ACTION_ADDED /forms-to/b.txt\n", text);
                Assert.Contains("FILE_ACTION_RENAMED_NEW_NAME /forms/inner</forms-to\n", text);
            }
            finally
            {
                FileChangeManager.Unsubscribe(seen);
            }
        }

        [Fact]
        public void TheCloudsQuotaReachesSysInfoAndTheSharesFreeSpace()
        {
            try
            {
                mClient.Cloud.QuotaGB = 20;
                Assert.True(ClientFixture.WaitUntil(() => ClientFileSystem.DriveQuota == 20L << 30, 60));
                Assert.True(ClientFileSystem.DriveUsed > 0);
                Assert.Contains(CommonUtilsShared.FormatBytes(ClientFileSystem.DriveUsed) + "/20 GB", ClientFixture.Get("/mmc/sys_info.js"));
                using (SmbSession smb = new SmbSession())
                {
                    FileSystemInformation info;
                    Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Store.GetFileSystemInformation(out info, FileSystemInformationClass.FileFsFullSizeInformation));
                    FileFsFullSizeInformation size = (FileFsFullSizeInformation)info;
                    Assert.Equal(20L * 1024, size.TotalAllocationUnits);
                    Assert.Equal(((20L << 30) - ClientFileSystem.DriveUsed) >> 20, size.CallerAvailableAllocationUnits);
                }
                mClient.Cloud.QuotaGB = 0; // no quota: the drive shows 1 TB
                Assert.True(ClientFixture.WaitUntil(() => ClientFileSystem.DriveQuota == 1L << 40, 60));
            }
            finally
            {
                mClient.Cloud.QuotaGB = 10;
                Assert.True(ClientFixture.WaitUntil(() => ClientFileSystem.DriveQuota == 10L << 30, 60));
            }
        }

        [Fact]
        public void AnExpiredTokenAsksTheTrayToSignOutAndTheFeedBacksOff()
        {
            string token = ClientOSEnv.SessionToken;
            ClientFixture.UiCommands();
            try
            {
                ClientOSEnv.SessionToken = "expired-token";
                Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Get("/mmc/uicmd").Contains("Token Expired"), 60));
                Assert.Contains("signout", ClientFixture.Get("/mmc/uicmd"));
                // a failed poll is retried after 15 s; backed off, the feed waits a minute before it asks again
                Assert.False(ClientFixture.WaitUntil(() => ClientFixture.Get("/mmc/uicmd").Contains("Token Expired"), 40));
            }
            finally
            {
                ClientOSEnv.SessionToken = token;
                ColleaguePutHandled("/after-relogin.txt", 120); // the backed-off feed polls again after a minute
                ClientFixture.UiCommands();
            }
        }

        [Fact]
        public void CommandsAreFetchedRunAndAnswered()
        {
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/pause_sync.js", ""));
            try
            {
                using (SmbSession smb = new SmbSession())
                {
                    smb.Write("pending-for-version.txt", Encoding.UTF8.GetBytes("later"));
                }
                Assert.True(ClientFixture.WaitUntil(() => ClientFixture.Post("/mmc/pending_subtasks.js", TaskScheduler.SystemSyncTaskId).Contains("pending-for-version.txt"), 45));
                JObject version = mClient.RunCommand("GetVersion", "");
                Assert.True((bool)version["CmdSuccess"]);
                string[] lines = ((string)version["Text"]).Split('\n');
                Assert.Equal("Windows Client", lines[0]);
                int[] counts = lines[2].Split(';').Skip(1).Select(int.Parse).ToArray(); // task;total;running;failed;pending;0
                Assert.StartsWith(TaskScheduler.SystemSyncTaskId + ";", lines[2]);
                Assert.True(counts[3] >= 1);
                Assert.Equal(counts[0], counts[1] + counts[2] + counts[3]);
            }
            finally
            {
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/resume_sync.js", ""));
            }

            string local = Path.Combine(mClient.Profile, "listme");
            Directory.CreateDirectory(Path.Combine(local, "sub1"));
            Directory.CreateDirectory(Path.Combine(local, "empty"));
            File.WriteAllText(Path.Combine(local, "file.txt"), "x");
            JObject listed = mClient.RunCommand("ListLocalDir", local);
            Assert.True((bool)listed["CmdSuccess"]);
            Assert.Contains("sub1", (string)listed["Text"]);
            Assert.DoesNotContain("file.txt", (string)listed["Text"]);
            Assert.Equal("", (string)mClient.RunCommand("ListLocalDir", Path.Combine(local, "empty"))["Text"]);
            string top = mClient.Profile.Split('/', StringSplitOptions.RemoveEmptyEntries)[0];
            Assert.Contains(top + "\t" + top + "\n", (string)mClient.RunCommand("ListLocalDir", "")["Text"]);
            Assert.False((bool)mClient.RunCommand("ListLocalDir", Path.Combine(local, "missing"))["CmdSuccess"]);

            string attach = Path.Combine(mClient.Profile, "attached-by-portal");
            Directory.CreateDirectory(attach);
            try
            {
                Assert.True((bool)mClient.RunCommand("AttachFolder", "/PortalAttached\n" + attach)["CmdSuccess"]);
                Assert.True(AttachedFolderMgr.IsAttachedFolder("/PortalAttached"));
                Assert.True(Directory.Exists(Path.Combine(mClient.CloudRoot, "PortalAttached")));
            }
            finally
            {
                AttachedFolderMgr.DetachFolder("/PortalAttached");
            }
            Assert.False((bool)mClient.RunCommand("AttachFolder", "/only-one-line")["CmdSuccess"]);
            Assert.True((bool)mClient.RunCommand("GetTaskList", "")["CmdSuccess"]);
            Assert.False((bool)mClient.RunCommand("NoSuchCommand", "")["CmdSuccess"]);
        }

        [Fact]
        public void TheChannelWakesOnlyForThisDeviceAndGoesQuietTwoMinutesAfterTheLastCommand()
        {
            object worker = typeof(CloudPorxy).GetField("mNodeRequestWorker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            FieldInfo lastCmd = typeof(NodeRequestWorker).GetField("mLastCmdTime", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo isActive = typeof(NodeRequestWorker).GetMethod("IsActiveChannel", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<bool> active = () => (bool)isActive.Invoke(worker, null);

            Assert.True((bool)mClient.RunCommand("GetTaskList", "")["CmdSuccess"]);
            Assert.True(active());
            lastCmd.SetValue(worker, DateTime.Now.AddSeconds(-110));
            Assert.True(active());
            lastCmd.SetValue(worker, DateTime.Now.AddSeconds(-130));
            Assert.False(active());

            // quiet, with every earlier change handled: another device's cmdchannel leaves it quiet
            ColleaguePutHandled("/before-quiet.txt");
            ((EventWaitHandle)typeof(NodeRequestWorker).GetField("mNotifyEvent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker)).Reset();
            lastCmd.SetValue(worker, DateTime.Now.AddMinutes(-10));
            long before = DateTime.UtcNow.Ticks;
            mClient.CloudPost("admin/queuecommand", new JObject { ["instance"] = "another-device", ["cmd"] = "GetVersion", ["para"] = "" }.ToString());
            Assert.True(ClientFixture.WaitUntil(() => SavedChangeId() > before, 60));
            Assert.False(ClientFixture.WaitUntil(active, 3));

            // this device's cmdchannel wakes it and the command is answered
            Assert.True((bool)mClient.RunCommand("GetTaskList", "")["CmdSuccess"]);
            Assert.True(active());
        }

        private static long SavedChangeId()
        {
            return long.Parse(WOSUserSettings.GetString("LastFileChangeIndex"));
        }

        // a colleague's new file, once the running feed has handled it; answers the change id saved then
        private long ColleaguePutHandled(string cloudPath, int seconds = 30)
        {
            long before = DateTime.UtcNow.Ticks;
            mClient.CloudPut(cloudPath, "x");
            Assert.True(ClientFixture.WaitUntil(() => SavedChangeId() > before, seconds));
            return SavedChangeId();
        }

        private void Colleague(string call, JObject args)
        {
            Assert.Contains("\"Success\":true", mClient.CloudPost(call, args.ToString(), ClientFixture.OtherToken));
        }

        private class Recorder : FileSystemChangeSubscriberInterface
        {
            private readonly List<FileChangeEntry> mEntries = new List<FileChangeEntry>();

            public void OnChanges(List<FileChangeEntry> changes)
            {
                lock (mEntries)
                    mEntries.AddRange(changes);
            }

            public List<FileChangeEntry> Entries()
            {
                lock (mEntries)
                    return new List<FileChangeEntry>(mEntries);
            }

            // one line an entry: action path[<old path]
            public string Text()
            {
                return string.Concat(Entries().Select(e => e.Action + " " + e.FullPath + (e.OldPath == null ? "" : "<" + e.OldPath) + "\n"));
            }
        }
    }
}
