using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelleNex.Tests
{
    // issue 5: the cloud change feed and the cloud's commands to this device
    [Collection("client")]
    public class FeedAndCommandTests
    {
        private readonly ClientFixture mClient;

        public FeedAndCommandTests(ClientFixture client)
        {
            mClient = client;
        }

        [Fact]
        public void ColleaguesChangesReachTheDriveAndTheChangeIdIsKept()
        {
            using (SmbSession smb = new SmbSession())
            {
                Assert.DoesNotContain("feed.txt", smb.List("docs"));
                mClient.CloudPut("/docs/feed.txt", "from the feed");
                Assert.True(ClientFixture.WaitUntil(() => smb.List("docs").Contains("feed.txt"), 30));
            }
            long saved = long.Parse(WOSUserSettings.GetString("LastFileChangeIndex"));
            Assert.True(saved > 0);
            Assert.Equal(10L * 1024 * 1024 * 1024, ClientFileSystem.DriveQuota);
        }

        [Fact]
        public void CommandsAreFetchedRunAndAnswered()
        {
            JObject version = mClient.RunCommand("GetVersion", "");
            Assert.True((bool)version["CmdSuccess"]);
            Assert.Contains("Client", (string)version["Text"]);

            string local = Path.Combine(mClient.Profile, "listme");
            Directory.CreateDirectory(Path.Combine(local, "sub1"));
            File.WriteAllText(Path.Combine(local, "file.txt"), "x");
            JObject listed = mClient.RunCommand("ListLocalDir", local);
            Assert.True((bool)listed["CmdSuccess"]);
            Assert.Contains("sub1", (string)listed["Text"]);
            Assert.DoesNotContain("file.txt", (string)listed["Text"]);

            Assert.False((bool)mClient.RunCommand("AttachFolder", "/only-one-line")["CmdSuccess"]);
            Assert.False((bool)mClient.RunCommand("NoSuchCommand", "")["CmdSuccess"]);
        }
    }
}
