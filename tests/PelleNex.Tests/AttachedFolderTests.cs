using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelleNex.Tests
{
    // attached folders, a local folder kept in two-way sync with a cloud folder
    [Collection("client")]
    public class AttachedFolderTests
    {
        private const int Wait = 60;
        private readonly ClientFixture mClient;
        private readonly string mLocal = Path.Combine(Path.GetTempPath(), "pellenex-af-" + Guid.NewGuid().ToString("N"));
        private readonly string mId = Guid.NewGuid().ToString("N").Substring(0, 6);

        public AttachedFolderTests(ClientFixture client)
        {
            mClient = client;
        }

        // attached folders are tried with the OSX env type: the shared client runs with Windows, under which
        // AttachedFolder turns '/' into '\\' in its local path; every folder the test attached is detached at the end
        private void AsOSX(Action job)
        {
            EnvOSType env = ClientOSEnv.ClientEnvType;
            ClientOSEnv.ClientEnvType = EnvOSType.OSX;
            try
            {
                job();
            }
            finally
            {
                foreach (AttachedFolder a in AttachedFolderMgr.AttachedFolders.Where(a => a.CloudFolder.Contains(mId)).ToList())
                    AttachedFolderMgr.DetachFolder(a.CloudFolder);
                ClientOSEnv.ClientEnvType = env;
            }
        }

        private string Local(string path) { return Path.Combine(mLocal, path); }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static bool Synced(string cloudName)
        {
            return ClientFixture.Get("/attached/folders").Split('\n').Any(l => l.StartsWith(cloudName + ", ") && l.Contains("on_demand_sync"));
        }

        private void Attach(string cloudName, string localPath)
        {
            Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/add_attached_folder.js",
                new JObject { ["cloudName"] = cloudName, ["folderPath"] = localPath }.ToString()));
            Assert.True(ClientFixture.WaitUntil(() => Synced(cloudName), Wait));
        }

        private static bool Has(string path, string text = null)
        {
            return text == null ? File.Exists(path) || Directory.Exists(path) : File.Exists(path) && File.ReadAllText(path) == text;
        }

        // what must not arrive: nothing says when it would have, so it is given the time that a change takes
        private static void StaysAway(string path)
        {
            Assert.False(ClientFixture.WaitUntil(() => Has(path), 30));
        }

        private string Admin(string call, string cloudFolder, string localFolder = null)
        {
            JObject a = new JObject { ["instance"] = ClientOSEnv.InstanceId, ["cloudFolder"] = cloudFolder };
            if (localFolder != null)
                a["localFolder"] = localFolder;
            return mClient.CloudPost("admin/" + call, a.ToString());
        }

        [Fact]
        public void AddingMergesBothSides()
        {
            string name = "af1-" + mId;
            Write(Local("a/mine.txt"), "local");
            Write(Local("a/lsub/deep.txt"), "local deep");
            Write(mClient.CloudFile(name + "/theirs.txt"), "cloud");
            Write(mClient.CloudFile(name + "/csub/deep.txt"), "cloud deep");
            AsOSX(() =>
            {
                Assert.Contains("Missing folder name and path", ClientFixture.Post("/mmc/add_attached_folder.js", null));
                // the lock manager runs only with the Windows env: the status page answers without it
                CloudFileLockMgr.Stop();
                try
                {
                    Assert.Contains("Locks", ClientFixture.Get("/clientfs/status"));
                }
                finally
                {
                    CloudFileLockMgr.Start();
                }
                Attach(name, Local("a"));
                Assert.True(ClientFixture.WaitUntil(() => Has(mClient.CloudFile(name + "/mine.txt"), "local") && Has(mClient.CloudFile(name + "/lsub/deep.txt"), "local deep")
                    && Has(Local("a/theirs.txt"), "cloud") && Has(Local("a/csub/deep.txt"), "cloud deep"), Wait));
            });
        }

        [Fact]
        public void AttachedFolderIsListedHiddenFromTheDriveAndKeptOverARestart()
        {
            string name = "af2-" + mId;
            mClient.CloudPut("/" + name + "/theirs.txt", "cloud");
            using (SmbSession smb = new SmbSession())
            {
                Assert.True(ClientFixture.WaitUntil(() => smb.List("").Contains(name), Wait));
                AsOSX(() =>
                {
                    Attach(name, Local("b"));
                    Assert.Contains("\\\"cf\\\":\\\"" + name + "\\\"", ClientFixture.Get("/mmc/attached_folders.js"));
                    Assert.DoesNotContain(name, smb.List(""));

                    // the manager as ClientDevicesMgr stops and starts it, on the empty list that a new process has
                    AttachedFolderMgr.Stop();
                    AttachedFolderMgr.AttachedFolders.Clear();
                    AttachedFolderMgr.Start();
                    Assert.True(Synced(name));
                    Assert.DoesNotContain(name, smb.List(""));
                    mClient.CloudPut("/" + name + "/after-restart.txt", "again");
                    Assert.True(ClientFixture.WaitUntil(() => Has(Local("b/after-restart.txt"), "again"), Wait));
                });
            }
        }

        [Fact]
        public void LocalChangesReachTheCloud()
        {
            string name = "af3-" + mId;
            Write(Local("c/change.txt"), "old");
            Write(Local("c/rename.txt"), "r");
            Write(Local("c/delete.txt"), "d");
            Write(Local("c/dir/in.txt"), "in");
            AsOSX(() =>
            {
                Attach(name, Local("c"));
                Assert.True(ClientFixture.WaitUntil(() => Has(mClient.CloudFile(name + "/delete.txt")) && Has(mClient.CloudFile(name + "/dir")), Wait));
                Write(Local("c/new.txt"), "new");
                File.WriteAllText(Local("c/change.txt"), "changed");
                File.Move(Local("c/rename.txt"), Local("c/renamed.txt"));
                File.Delete(Local("c/delete.txt"));
                Directory.CreateDirectory(Local("c/newdir"));
                Directory.Move(Local("c/dir"), Local("c/dir2"));
                // a folder and a file renamed before the sync ran
                Directory.CreateDirectory(Local("c/untitled"));
                Write(Local("c/made.txt"), "m");
                Thread.Sleep(1000);
                Directory.Move(Local("c/untitled"), Local("c/Projects"));
                File.Move(Local("c/made.txt"), Local("c/made2.txt"));
                Assert.True(ClientFixture.WaitUntil(() => Has(mClient.CloudFile(name + "/new.txt"), "new") && Has(mClient.CloudFile(name + "/change.txt"), "changed")
                    && Has(mClient.CloudFile(name + "/renamed.txt"), "r") && !Has(mClient.CloudFile(name + "/rename.txt")) && !Has(mClient.CloudFile(name + "/delete.txt"))
                    && Has(mClient.CloudFile(name + "/newdir")) && Has(mClient.CloudFile(name + "/dir2/in.txt")) && !Has(mClient.CloudFile(name + "/dir"))
                    && Has(mClient.CloudFile(name + "/Projects")) && Has(mClient.CloudFile(name + "/made2.txt"), "m") && !Has(mClient.CloudFile(name + "/untitled")), Wait));
                // the echo of the client's own MKDIR came before a colleague's new folder: it must not bring the old names back
                Assert.Contains("true", mClient.CloudPost("api/CreateFolder", new JObject { ["Path"] = "/" + name + "/theirs" }.ToString(), ClientFixture.OtherToken));
                Assert.True(ClientFixture.WaitUntil(() => Has(Local("c/theirs")), Wait));
                Assert.False(Has(Local("c/untitled")));
            });
        }

        [Fact]
        public void ColleaguesCloudChangesReachTheLocalFolder()
        {
            string name = "af4-" + mId;
            Write(mClient.CloudFile(name + "/change.txt"), "old");
            Write(mClient.CloudFile(name + "/rename.txt"), "r");
            Write(mClient.CloudFile(name + "/delete.txt"), "d");
            Directory.CreateDirectory(mClient.CloudFile(name + "/dir"));
            AsOSX(() =>
            {
                Attach(name, Local("d"));
                Assert.True(ClientFixture.WaitUntil(() => Has(Local("d/delete.txt")) && Has(Local("d/dir")), Wait));
                string t = ClientFixture.OtherToken;
                mClient.CloudPut("/" + name + "/new.txt", "new");
                mClient.CloudPut("/" + name + "/change.txt", "changed");
                Assert.Contains("true", mClient.CloudPost("api/MoveFile", new JObject { ["From"] = "/" + name + "/rename.txt", ["To"] = "/" + name + "/renamed.txt" }.ToString(), t));
                Assert.Contains("true", mClient.CloudPost("api/DeleteFile", new JObject { ["Path"] = "/" + name + "/delete.txt" }.ToString(), t));
                Assert.Contains("true", mClient.CloudPost("api/CreateFolder", new JObject { ["Path"] = "/" + name + "/newdir" }.ToString(), t));
                Assert.Contains("true", mClient.CloudPost("api/MoveFile", new JObject { ["From"] = "/" + name + "/dir", ["To"] = "/" + name + "/dir2" }.ToString(), t));
                Assert.True(ClientFixture.WaitUntil(() => Has(Local("d/new.txt"), "new") && Has(Local("d/change.txt"), "changed")
                    && Has(Local("d/renamed.txt"), "r") && !Has(Local("d/rename.txt")) && !Has(Local("d/delete.txt"))
                    && Has(Local("d/newdir")) && Has(Local("d/dir2")) && !Has(Local("d/dir")), Wait));
            });
        }

        [Fact]
        public void StopKeepsChangesLocalAndDetachRemovesTheFolder()
        {
            string stopped = "af5s-" + mId, detached = "af5d-" + mId;
            Directory.CreateDirectory(Local("s"));
            Directory.CreateDirectory(Local("x"));
            AsOSX(() =>
            {
                Attach(stopped, Local("s"));
                Attach(detached, Local("x"));
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/stop_attached_folder.js", new JObject { ["folderName"] = stopped }.ToString()));
                Assert.Contains(ClientFixture.Ok, ClientFixture.Post("/mmc/detach_folder.js", new JObject { ["folderName"] = detached }.ToString()));
                string listed = ClientFixture.Get("/attached/folders");
                Assert.DoesNotContain(stopped, listed);
                Assert.DoesNotContain(detached, listed);
                Assert.DoesNotContain(NamespaceAPI.GetAttachedFolders().AttachedFolders, f => f.CloudFolder.Contains(mId));
                Assert.Contains("DROP_FOLDER_NOT_FOUND", ClientFixture.Post("/mmc/detach_folder.js", new JObject { ["folderName"] = "no-such-" + mId }.ToString()));
                Assert.Contains("DROP_FOLDER_NOT_FOUND", ClientFixture.Post("/mmc/stop_attached_folder.js", new JObject { ["folderName"] = stopped }.ToString()));

                Write(Local("s/stays.txt"), "local only");
                StaysAway(mClient.CloudFile(stopped + "/stays.txt"));
            });
        }

        [Fact]
        public void PortalLinkStartsTheFolderAndUnlinkStopsIt()
        {
            string name = "af6-" + mId;
            Write(mClient.CloudFile(name + "/from-portal.txt"), "linked");
            AsOSX(() =>
            {
                Assert.Contains("true", Admin("link", "/" + name, Local("l")));
                Assert.True(ClientFixture.WaitUntil(() => Synced(name) && Has(Local("l/from-portal.txt"), "linked"), Wait));

                Assert.Contains("true", Admin("unlink", "/" + name));
                Assert.True(ClientFixture.WaitUntil(() => !ClientFixture.Get("/attached/folders").Contains(name), Wait));
                Write(Local("l/after-unlink.txt"), "local only");
                StaysAway(mClient.CloudFile(name + "/after-unlink.txt"));
            });
        }

        [Fact]
        public void MergeScanTakesEachBranch()
        {
            string name = "afm-" + mId, gone = "afg-" + mId;
            Write(Local("m/both/mine.txt"), "local");
            Write(mClient.CloudFile(name + "/both/theirs.txt"), "cloud");
            Write(Local("m/same.txt"), "local side");
            Write(mClient.CloudFile(name + "/same.txt"), "cloud side");
            Directory.CreateDirectory(Local("m/lempty"));
            Write(Local("m/lnew/inner/deep.txt"), "local deep");
            Directory.CreateDirectory(mClient.CloudFile(name + "/cempty"));
            Write(mClient.CloudFile(name + "/cnew/inner/deep.txt"), "cloud deep");
            Write(Local("m/.DS_Store"), "temp");
            Write(Local("m/lnew/~$doc.docx"), "temp");
            Write(mClient.CloudFile(gone + "/g/deep.txt"), "into a missing folder");
            AsOSX(() =>
            {
                Attach(name, Local("m"));
                Attach(gone, Local("missing"));
                Assert.True(ClientFixture.WaitUntil(() => Has(mClient.CloudFile(name + "/both/mine.txt"), "local") && Has(Local("m/both/theirs.txt"), "cloud")
                    && Has(mClient.CloudFile(name + "/lempty")) && Has(mClient.CloudFile(name + "/lnew/inner/deep.txt"), "local deep")
                    && Has(Local("m/cempty")) && Has(Local("m/cnew/inner/deep.txt"), "cloud deep")
                    && Has(Local("missing/g/deep.txt"), "into a missing folder"), Wait));
                // a file on both sides is left as each side has it; temporary files stay local
                Assert.Equal("local side", File.ReadAllText(Local("m/same.txt")));
                Assert.Equal("cloud side", File.ReadAllText(mClient.CloudFile(name + "/same.txt")));
                Assert.False(Has(mClient.CloudFile(name + "/.DS_Store")));
                Assert.False(Has(mClient.CloudFile(name + "/lnew/~$doc.docx")));
            });
        }

        [Fact]
        public void PathsMapBetweenANestedCloudFolderAndTheLocalFolder()
        {
            string team = "aft-" + mId, name = team + "/Proj";
            Directory.CreateDirectory(Local("p/sub"));
            Directory.CreateDirectory(mClient.CloudFile(name + "/sub"));
            AsOSX(() =>
            {
                // the local folder given with a trailing separator
                Attach(name, Local("p") + "/");
                Write(Local("p/sub/mine.txt"), "up");
                mClient.CloudPut("/" + team + "/Proj2/sibling.txt", "not ours");
                mClient.CloudPut("/" + name + "/sub/theirs.txt", "down");
                Assert.True(ClientFixture.WaitUntil(() => Has(mClient.CloudFile(name + "/sub/mine.txt"), "up") && Has(Local("p/sub/theirs.txt"), "down"), Wait));
                Assert.Empty(Directory.GetFiles(mLocal, "sibling.txt", SearchOption.AllDirectories));
            });
        }
    }
}
