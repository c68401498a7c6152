using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelleNex.Tests
{
    // issue 10: backup sets and restore tasks, run by the cloud's commands
    [Collection("client")]
    public class BackupTests
    {
        private readonly ClientFixture mClient;

        public BackupTests(ClientFixture client)
        {
            mClient = client;
        }

        [Fact]
        public void BackupSetSendsTheFolderAndRestoreBringsItBack()
        {
            string local = Path.Combine(mClient.Profile, "tobackup");
            Directory.CreateDirectory(local);
            File.WriteAllText(Path.Combine(local, "a.txt"), "backed up");
            JObject added = mClient.RunCommand("AddBackupSet", "set1\n" + local + "\n/Backups/set1");
            Assert.True((bool)added["CmdSuccess"]);
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(mClient.CloudRoot, "Backups", "set1", "a.txt")), 60));

            string restored = Path.Combine(mClient.Profile, "restored");
            Assert.True((bool)mClient.RunCommand("AddRestoreTask", "/Backups/set1\n" + restored)["CmdSuccess"]);
            Assert.True(ClientFixture.WaitUntil(() => File.Exists(Path.Combine(restored, "a.txt")), 60));
            Assert.Equal("backed up", File.ReadAllText(Path.Combine(restored, "a.txt")));

            Assert.False((bool)mClient.RunCommand("AddBackupSet", "one line only")["CmdSuccess"]);
            Assert.False((bool)mClient.RunCommand("PollBackupSetRun", "no-such-id")["CmdSuccess"]);
        }
    }
}
