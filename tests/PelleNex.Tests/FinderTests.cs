using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiriTix;
using Newtonsoft.Json.Linq;
using SMBLibrary;
using Xunit;

namespace PelleNex.Tests
{
    // the Finder/Explorer extension's questions and commands, offline folders and the file cache
    [Collection("client")]
    public class FinderTests
    {
        private const string Mount = "/Users/Shared/CloudDrive";
        private readonly ClientFixture mClient;

        public FinderTests(ClientFixture client)
        {
            mClient = client;
        }

        private static string Attr(string path)
        {
            return ClientFixture.Post("/clientfs/finderfileattr", "", "x-glad-path", path);
        }

        private static long Flag(string cloudPath)
        {
            return long.Parse(Attr(Mount + cloudPath));
        }

        // the extension's command, sent again until the five seconds after the one before have passed and it took effect
        private static void Command(string cloudPath, string cmd, Func<bool> done)
        {
            Assert.True(ClientFixture.WaitUntil(() => { Attr(Mount + cloudPath + "^^^" + cmd); return done(); }, 30), cmd);
        }

        private static string UiCmd()
        {
            return ClientFixture.Get("/mmc/uicmd");
        }

        private void Known(params string[] cloudPaths)
        {
            foreach (string p in cloudPaths)
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/clientfs/ensureitemexists", p));
        }

        private string Cache(string cloudPath)
        {
            return Path.Combine(mClient.Profile, "cache", cloudPath.TrimStart('/'));
        }

        // the status that QueryDirectory answers for one name in a folder of the share, in the entry's size
        private static long ShareSize(SmbSession smb, string folder, string name)
        {
            object h;
            Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, folder, false, CreateDisposition.FILE_OPEN, true));
            List<QueryDirectoryFileInformation> entries;
            smb.Store.QueryDirectory(out entries, h, name, FileInformationClass.FileDirectoryInformation);
            smb.Store.CloseFile(h);
            return entries.Count == 0 ? -1 : ((FileDirectoryInformation)entries[0]).EndOfFile;
        }

        [Fact]
        public void FinderAttributesFollowTheHandlersFlags()
        {
            Assert.Equal("9900009", Attr("/Users/Shared/CloudDrive/gladrootver"));
            Assert.StartsWith("99000", Attr("/Users/Shared/CloudDrive/hello.txt"));
            Assert.Equal("0", Attr("/Users/Shared/CloudDrive/no-such-item"));
            Assert.Equal("0", Attr("/elsewhere/hello.txt"));
            Assert.Equal("0", ClientFixture.Post("/clientfs/finderfileattr", ""));
        }

        [Fact]
        public void EnsureItemExistsListsUnknownItemsFromTheCloud()
        {
            mClient.CloudPut("/docs/ensure.txt", "ensure");
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/clientfs/ensureitemexists", "/docs/ensure.txt"));
            Assert.Contains("not found", ClientFixture.Post("/clientfs/ensureitemexists", "/docs/absent.txt"));
            Assert.Contains("Bad parameter", ClientFixture.Post("/clientfs/ensureitemexists", ""));
        }

        [Fact]
        public void ExtensionCommandsByHttpQueueUiCommandsAndDoTheirWork()
        {
            mClient.CloudPut("/fx/a#1+2&3.txt", "mapped");
            mClient.CloudPut("/fx/b.bin", new string('b', 200000));
            Known("/fx", "/fx/a#1+2&3.txt", "/fx/b.bin");
            ClientFixture.UiCommands();

            Command("/fx/a#1+2&3.txt", "request", () => UiCmd().Contains("requestfile"));
            Attr(Mount + "/fx/a#1+2&3.txt^^^version");
            Assert.Contains("nop", UiCmd()); // within five seconds of the one before: ignored
            Command("/fx/a#1+2&3.txt", "version", () => { string c = UiCmd(); return c.Contains("manageversion") && c.Contains("/fx/a|1:2^3.txt"); });
            Command("/fx", "share", () => UiCmd().Contains("sharefolder"));
            Command("/fx/b.bin", "link", () => UiCmd().Contains("linkfile"));
            Command("/fx/b.bin", "WEBAPP", () => UiCmd().Contains("openweb"));

            string isLocked = new JObject { ["Path"] = "/fx/a#1+2&3.txt" }.ToString();
            Command("/fx/a#1+2&3.txt", "filelock", () => Flag("/fx/a#1+2&3.txt") == 9900100);
            Assert.StartsWith("owner", (string)JObject.Parse(mClient.CloudPost("api/IsLockedFile", isLocked))["Reason"]);
            Command("/fx/a#1+2&3.txt", "fileunlock", () => Flag("/fx/a#1+2&3.txt") == 9900000); // not in the cache
            Assert.Equal("", (string)JObject.Parse(mClient.CloudPost("api/IsLockedFile", isLocked))["Reason"]);

            File.WriteAllText(Path.Combine(mClient.CloudRoot, "fx", "direct.txt"), "not in the change log");
            Command("/fx", "forceRefresh", () => UiCmd().Contains("Refresh succeed"));
            Assert.NotEqual("0", Attr(Mount + "/fx/direct.txt"));

            Command("/fx", "eoff", () => Flag("/fx") >= 9901000);
            Assert.True(ClientFixture.WaitUntil(() => Flag("/fx/b.bin") == 9900002 && new FileInfo(Cache("/fx/b.bin")).Length == 200000, 60));
            Command("/fx", "doff", () => Flag("/fx") < 9901000);
        }

        [Fact]
        public void ExtensionNamesThroughTheShareAnswerAndRun()
        {
            mClient.CloudPut("/fs/c.txt", "through the share");
            Known("/fs", "/fs/c.txt");
            using (SmbSession smb = new SmbSession())
            {
                Assert.Equal(9900009, ShareSize(smb, "", "gladrootver.fexa"));
                Assert.Equal(9900000, ShareSize(smb, "fs", "c.txt.fexa"));
                Assert.Equal(-1, ShareSize(smb, "fs", "absent.txt.fexa"));
                smb.Read("fs/c.txt");
                Assert.True(ClientFixture.WaitUntil(() => ShareSize(smb, "fs", "c.txt.fexa") == 9900002, 60));

                ClientFixture.UiCommands();
                Assert.True(ClientFixture.WaitUntil(() => ShareSize(smb, "fs", "c.txt^^^share") > 0 && UiCmd().Contains("sharefile"), 60));
                ShareSize(smb, "fs", "c.txt^^^request");
                Assert.Contains("nop", UiCmd()); // within five seconds of the one before: ignored
            }
        }

        [Fact]
        public void FileAttrHandlesAndStatusAnswer()
        {
            Assert.Equal("101", ClientFixture.Post("/clientfs/fileattr", ""));
            string mount = Path.Combine(Path.GetTempPath(), "pellenex-mount-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mount);
            string before = WOSSettings.GetString("DriveMountPoint");
            try
            {
                ClientFixture.SaveSetting("DriveMountPoint", mount);
                File.WriteAllText(Path.Combine(mount, "open-here.txt"), "held open by a local process");
                using (FileStream local = File.OpenRead(Path.Combine(mount, "open-here.txt")))
                using (SmbSession smb = new SmbSession())
                {
                    object h;
                    Assert.Equal(NTStatus.STATUS_SUCCESS, smb.Open(out h, "hello.txt", false, CreateDisposition.FILE_OPEN));
                    string handles = ClientFixture.Get("/clientfs/handles");
                    Assert.Contains("/hello.txt", handles);
                    Assert.Contains("[h]", handles);
                    string status = ClientFixture.Get("/clientfs/status");
                    Assert.Contains("Locks", status);
                    Assert.Contains("/hello.txt", status);
                    Assert.Contains("]/open-here.txt", status);
                    smb.Store.CloseFile(h);
                }
            }
            finally
            {
                ClientFixture.SaveSetting("DriveMountPoint", before);
                Directory.Delete(mount, true);
            }
        }

        [Fact]
        public void SmallCacheStaysWithinItsSizeAndEvictedFilesReadAgain()
        {
            Directory.CreateDirectory(Path.Combine(mClient.CloudRoot, "fc"));
            List<byte[]> contents = new List<byte[]>();
            for (int i = 0; i < 3; i++)
            {
                byte[] data = new byte[700000];
                new Random(i).NextBytes(data);
                File.WriteAllBytes(Path.Combine(mClient.CloudRoot, "fc", "big" + i + ".bin"), data);
                contents.Add(data);
            }
            Known("/fc", "/fc/big0.bin");
            string before = WOSSettings.GetString("CacheSizeMB");
            try
            {
                ClientFixture.SaveSetting("CacheSizeMB", "1");
                using (SmbSession smb = new SmbSession())
                {
                    for (int i = 0; i < 3; i++)
                        Assert.Equal(contents[i], smb.Read("fc/big" + i + ".bin"));
                    string root = Path.Combine(mClient.Profile, "cache");
                    Assert.True(ClientFixture.WaitUntil(() =>
                        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) <= 1024 * 1024, 60));
                    Assert.Contains(false, Enumerable.Range(0, 3).Select(i => File.Exists(Cache("/fc/big" + i + ".bin"))));
                    for (int i = 0; i < 3; i++)
                        Assert.Equal(contents[i], smb.Read("fc/big" + i + ".bin"));
                }
            }
            finally
            {
                ClientFixture.SaveSetting("CacheSizeMB", before);
            }
        }

        [Fact]
        public void OfflineFoldersJoinTheFlagsAndTheDomainList()
        {
            mClient.CloudPut("/offa/x.txt", "x");
            mClient.CloudPut("/offab/y.txt", "y");
            Known("/offa", "/offab");
            string before = WOSSettings.GetString("DomainOfflineFolderList");
            try
            {
                ClientFixture.SaveSetting("DomainOfflineFolderList", "/DomA\n\n/domb");
                Assert.True(FileSysDB.UpdateItemOfflineflag("/offa", 1u));
                List<string> names = FileSysDB.GetOfflineFolders().Select(n => n.Name).ToList();
                Assert.Equal(new[] { "/DomA", "/domb", "/offa" }, names.OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(FileSysDB.IsOffline("/DomA/sub/f.txt"));
                Assert.True(FileSysDB.IsOffline("/offa/x.txt"));
                Assert.True(FileSysDB.IsOffline("offa"));
                Assert.False(FileSysDB.IsOffline("/offab/y.txt"));
                Assert.False(FileSysDB.IsOffline("/other"));

                Assert.True(FileSysDB.DeleteOfflineFolder("/doma"));
                Assert.Equal("/domb", WOSSettings.GetString("DomainOfflineFolderList"));
                Assert.False(FileSysDB.IsOffline("/DomA/sub/f.txt"));
                Assert.True(FileSysDB.DeleteOfflineFolder("/offa"));
                Assert.False(FileSysDB.IsOffline("/offa/x.txt"));
                Assert.False(FileSysDB.DeleteOfflineFolder("/never-offline"));
            }
            finally
            {
                ClientFixture.SaveSetting("DomainOfflineFolderList", before);
                FileSysDB.UpdateItemOfflineflag("/offa", 0u);
            }
        }

        [Fact]
        public void FinderFlagsAddUpAsTheHandlerComputesThem()
        {
            mClient.CloudPut("/ff/f.txt", "flags");
            Known("/ff", "/ff/f.txt");
            using (SmbSession smb = new SmbSession())
                smb.Read("ff/f.txt");
            Assert.True(ClientFixture.WaitUntil(() => Flag("/ff/f.txt") == 9900002, 60));
            try
            {
                FileSysDB.UpdateItemUploading("/ff/f.txt", 1u);
                Assert.Equal(9900001, Flag("/ff/f.txt")); // uploading, not cached as well
                FileSysDB.UpdateItemOfflineflag("/ff/f.txt", 1u);
                FileSysDB.UpdateItemOfflineflag("/ff", 1u);
                Assert.Equal(9900001, Flag("/ff/f.txt")); // offline counts for folders only
                Assert.Equal(9901000, Flag("/ff"));
            }
            finally
            {
                FileSysDB.UpdateItemUploading("/ff/f.txt", 0u);
                FileSysDB.UpdateItemOfflineflag("/ff/f.txt", 0u);
                FileSysDB.UpdateItemOfflineflag("/ff", 0u);
            }
        }

        [Fact]
        public void DrivePathsMapToCloudPaths()
        {
            PathCache paths = PathCache.Instance;
            Assert.Equal("/docs/readme.txt", paths.GetFileUri(Mount + "/docs/readme.txt"));
            Assert.Equal("/", paths.GetFileUri(Mount));
            Assert.Equal("/docs/a", paths.GetFileUri("Z:\\docs\\a\\"));
            Assert.Null(paths.GetFileUri(Mount + "X/docs"));
            Assert.Null(paths.GetFileUri("/elsewhere/docs"));
            Assert.Null(paths.GetFileUri(""));
        }
    }
}
