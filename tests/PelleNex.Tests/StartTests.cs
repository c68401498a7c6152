using System.Collections.Generic;
using System.IO;
using PelleNex;
using Xunit;

namespace PelleNex.Tests
{
    [Collection("client")]
    public class StartTests
    {
        private readonly ClientFixture mClient;

        public StartTests(ClientFixture client)
        {
            mClient = client;
        }

        [Fact]
        public void StartServesStatusAndListsTheCloudRoot()
        {
            Assert.Contains("Status", ClientFixture.Get("/status"));
            Assert.Contains(ClientOSEnv.InstanceId, ClientFixture.Get("/mmc/session.js"));
            List<CloudFileInfo> root = FileSysDB.ListDir("/");
            Assert.Contains(root, i => i.RecordName == "hello.txt" && !i.IsFolder && i.Size == 20);
            Assert.Contains(root, i => i.RecordName == "docs" && i.IsFolder);
            Assert.True(File.Exists(Path.Combine(mClient.Profile, "pellenex.log")));
        }
    }
}
