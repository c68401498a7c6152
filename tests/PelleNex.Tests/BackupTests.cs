using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using user;
using Xunit;

namespace PelleNex.Tests
{
    // backup sets and restore tasks, run by the cloud's commands
    [Collection("client")]
    public class BackupTests
    {
        private readonly ClientFixture mClient;

        public BackupTests(ClientFixture client)
        {
            mClient = client;
        }

        [Fact]
        public void BackupRunSendsTheFolderThenOnlyTheChangedFile()
        {
            string local = LocalFolder("tobackup", "a.txt", "b.txt");
            string cloud = Path.Combine(mClient.CloudRoot, "Backups", "set1");
            string id = Ok("AddBackupSet", "set1\n" + local + "\n/Backups/set1");
            Dictionary<string, string> poll = null;
            // the target folder and the two files
            Assert.True(ClientFixture.WaitUntil(() => (poll = Poll("PollBackupSetRun", id))["Done"] == "3" && poll["State"] == "idle", 60));
            Assert.Equal("2", poll["Files"]);
            Assert.NotEqual("none", poll["LastRun"]);
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(cloud, "a.txt")));
            DateTime bSent = File.GetLastWriteTimeUtc(Path.Combine(cloud, "b.txt"));

            File.WriteAllText(Path.Combine(local, "a.txt"), "a.txt changed");
            Ok("ForceStartBackupSet", id);
            Assert.True(ClientFixture.WaitUntil(() => (poll = Poll("PollBackupSetRun", id))["Queued"] == "1" && poll["Done"] == "1", 60));
            Assert.Equal("a.txt changed", File.ReadAllText(Path.Combine(cloud, "a.txt")));
            Assert.Equal(bSent, File.GetLastWriteTimeUtc(Path.Combine(cloud, "b.txt")));
        }

        [Fact]
        public void PauseResumeEditTargetsAndDeleteOfABackupSet()
        {
            string local = LocalFolder("set2", "a.txt");
            string backups = Path.Combine(mClient.CloudRoot, "Backups");
            string id = Ok("AddBackupSet", "set2\n" + local + "\n/Backups/set2");
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(backups, "set2", "a.txt")), 60));
            try
            {
                Ok("PauseBackupSet", id);
                File.WriteAllText(Path.Combine(local, "c.txt"), "c");
                Ok("ForceStartBackupSet", id);
                Assert.Equal("paused", Poll("PollBackupSetRun", id)["State"]);
                Assert.False(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(backups, "set2", "c.txt")), 5));
                Ok("ResumeBackupSet", id);
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(backups, "set2", "c.txt")), 60));

                Ok("EditBackupSet", id + "\nset2-renamed\n" + local);
                Assert.Equal("set2-renamed", Poll("PollBackupSetRun", id)["Name"]);
                Ok("AddTargetFolder", id + "\n/Backups/set2-extra");
                Ok("EditTargetFolder", id + "\n/Backups/set2-extra\n/Backups/set2-other");
                Ok("DeleteTargetFolder", id + "\n/Backups/set2");
                Assert.Equal("/Backups/set2-other", Poll("PollBackupSetRun", id)["Targets"]);
                Ok("ForceStartBackupSet", id);
                Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(backups, "set2-other", "c.txt")), 60));
            }
            finally
            {
                Ok("DeleteBackupSet", id);
            }
            Assert.False((bool)mClient.RunCommand("PollBackupSetRun", id)["CmdSuccess"]);
        }

        [Fact]
        public void SnapshotCopiesTheTargetToATimeStampedFolder()
        {
            string local = LocalFolder("set3", "a.txt");
            string backups = Path.Combine(mClient.CloudRoot, "Backups");
            string id = Ok("AddBackupSet", "set3\n" + local + "\n/Backups/set3");
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(backups, "set3", "a.txt")), 60));
            Ok("AddSnapShot", id);
            string copy = Assert.Single(Directory.GetDirectories(backups, "set3-snapshot-*"));
            Assert.Matches(@"set3-snapshot-\d{8}-\d{6}$", copy);
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(copy, "a.txt")));
        }

        [Fact]
        public void RestoreBringsTheFilesPollsDoneAuditsAndIsDeleted()
        {
            Directory.CreateDirectory(Path.Combine(mClient.CloudRoot, "ToRestore", "sub"));
            File.WriteAllText(Path.Combine(mClient.CloudRoot, "ToRestore", "r1.txt"), "one");
            File.WriteAllText(Path.Combine(mClient.CloudRoot, "ToRestore", "sub", "r2.txt"), "two");
            string local = Path.Combine(mClient.Profile, "restored");
            string id = Ok("AddRestoreTask", "/ToRestore\n" + local);

            Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(local, "sub", "r2.txt")) && File.Exists(Path.Combine(local, "r1.txt")), 60));
            Assert.Equal("one", File.ReadAllText(Path.Combine(local, "r1.txt")));
            Dictionary<string, string> poll = null;
            Assert.True(ClientFixture.WaitUntil(() => (poll = Poll("PollRestoreTaskStatus", id))["State"] == "done", 60));
            Assert.Equal("2", poll["Files"]);
            string[] audit = Ok("GetRestoreAudit", id).Split('\n');
            Assert.Equal(2, audit.Length);
            Assert.Contains(audit, l => l.Contains("\tdone\t/ToRestore/r1.txt\t" + Path.Combine(local, "r1.txt")));
            Assert.Contains(audit, l => l.Contains("\tdone\t/ToRestore/sub/r2.txt\t"));

            Ok("DeleteRestoreTask", id);
            Assert.False((bool)mClient.RunCommand("GetRestoreAudit", id)["CmdSuccess"]);
        }

        [Fact]
        public void WrongIdOrLineCountFailsWithItsReason()
        {
            string[] backupCommands = { "DeleteBackupSet", "PauseBackupSet", "ResumeBackupSet", "ForceStartBackupSet", "PollBackupSetRun", "AddSnapShot" };
            foreach (string cmd in backupCommands)
                Failed(cmd, "no-such-id", "no backup set with id:no-such-id");
            Failed("EditBackupSet", "no-such-id\nname\n" + mClient.Profile, "no backup set with id:no-such-id");
            Failed("AddTargetFolder", "no-such-id\n/x", "no backup set with id:no-such-id");
            Failed("EditTargetFolder", "no-such-id\n/x\n/y", "no backup set with id:no-such-id");
            Failed("DeleteTargetFolder", "no-such-id\n/x", "no backup set with id:no-such-id");
            foreach (string cmd in new[] { "PollRestoreTaskStatus", "DeleteRestoreTask", "GetRestoreAudit" })
                Failed(cmd, "no-such-id", "no restore task with id:no-such-id");
            Failed("AddBackupSet", "one line only", "expected 3 lines");
        }

        [Fact]
        public void RunSendsWhatTheTargetLacksOrHoldsOlderOrOfAnotherSize()
        {
            DateTime t = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            FileNode source = new FileNode { Key = "f", Size = 5, LastModifiedTime = t };
            Assert.True(ClientBackupMgr.NeedsSending(source, null));
            Assert.True(ClientBackupMgr.NeedsSending(source, new FileNode { Key = "f", IsFolder = true, Size = 5, LastModifiedTime = t }));
            Assert.True(ClientBackupMgr.NeedsSending(source, new FileNode { Key = "f", Size = 4, LastModifiedTime = t.AddHours(1) }));
            Assert.True(ClientBackupMgr.NeedsSending(source, new FileNode { Key = "f", Size = 5, LastModifiedTime = t.AddSeconds(-1) }));
            Assert.False(ClientBackupMgr.NeedsSending(source, new FileNode { Key = "f", Size = 5, LastModifiedTime = t }));
            Assert.False(ClientBackupMgr.NeedsSending(source, new FileNode { Key = "f", Size = 5, LastModifiedTime = t.AddHours(1) }));
        }

        // a new local folder holding the files, each containing its name
        private string LocalFolder(string name, params string[] files)
        {
            string dir = Path.Combine(mClient.Profile, "backup-" + name);
            Directory.CreateDirectory(dir);
            foreach (string f in files)
                File.WriteAllText(Path.Combine(dir, f), f);
            return dir;
        }

        private string Ok(string cmd, string para)
        {
            JObject answer = mClient.RunCommand(cmd, para);
            Assert.True((bool)answer["CmdSuccess"], cmd + ":" + answer["Text"]);
            return (string)answer["Text"];
        }

        private void Failed(string cmd, string para, string reason)
        {
            JObject answer = mClient.RunCommand(cmd, para);
            Assert.False((bool)answer["CmdSuccess"], cmd);
            Assert.Contains(reason, (string)answer["Text"]);
        }

        // the poll's "name=value" lines
        private Dictionary<string, string> Poll(string cmd, string id)
        {
            return Ok(cmd, id).Split('\n').ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }
    }
}
